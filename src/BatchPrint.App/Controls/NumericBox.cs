/*
 * An integer input that keeps a TextBox and the Value property in step. Changes to Value from any
 * source call Sync to rewrite the text. Typed text is taken at once only when it parses and is
 * within limits. Other text waits for Enter or loss of focus, where Commit clamps it or reverts
 * it. ValueChanged fires for user actions only, not for bindings.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BatchPrint.App.Controls;

/// <summary>数值输入: 文本框 + 自绘上下调节钮,
/// 上下键在文本框本身生效。</summary>
public sealed class NumericBox : UserControl
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(int), typeof(NumericBox),
        new FrameworkPropertyMetadata(1,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((NumericBox)d).Sync()));

    public static readonly DependencyProperty SuffixProperty = DependencyProperty.Register(
        nameof(Suffix), typeof(string), typeof(NumericBox),
        new PropertyMetadata("", (d, e) => ((NumericBox)d)._suffix.Text = e.NewValue as string ?? ""));

    public int Value
    {
        get => (int)GetValue(ValueProperty);
        // Clamping happens only through this setter, so bindings and direct SetValue bypass it.
        // With limits 1–99, assigning 150 stores 99.
        set => SetValue(ValueProperty, Math.Clamp(value, Minimum, Maximum));
    }

    /// <summary>
    /// The limits are plain properties, so changing them does not re-clamp the current Value.
    /// </summary>
    public int Minimum { get; set; } = int.MinValue;
    public int Maximum { get; set; } = int.MaxValue;

    public string Suffix
    {
        get => (string)GetValue(SuffixProperty);
        set => SetValue(SuffixProperty, value);
    }

    public event EventHandler? ValueChanged;

    private readonly TextBox _box;
    private readonly TextBlock _suffix;

    public NumericBox()
    {
        _box = new TextBox { MinWidth = 56, BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 0, 4, 0) };
        _box.LostFocus += Box_LostFocus;
        _box.KeyDown += Box_KeyDown;
        _box.PreviewKeyDown += Box_PreviewKeyDown;
        _box.TextChanged += Box_TextChanged;
        _box.Loaded += Box_Loaded;
        _suffix = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };

        var spins = new UniformGrid { Rows = 2, Width = 18 };
        spins.Children.Add(MakeSpin("\uE70E", 1));
        spins.Children.Add(MakeSpin("\uE70D", -1));
        var inner = new DockPanel();
        DockPanel.SetDock(spins, Dock.Right);
        inner.Children.Add(spins);
        inner.Children.Add(_box);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new Border { Height = 26, BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromRgb(0xA9, 0xB6, 0xC4)), Child = inner });
        row.Children.Add(_suffix);
        Content = row;
        // The property callback runs only on changes, so the default value is written here.
        Sync();
    }

    // 调节钮用 RepeatButton: 按住可连续调
    private RepeatButton MakeSpin(string glyph, int delta)
    {
        var b = new RepeatButton
        {
            Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 7 },
            Background = new SolidColorBrush(Color.FromRgb(240, 242, 245)),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Padding = new Thickness(0),
            Focusable = false,
        };
        b.Click += (_, _) => Step(delta);
        return b;
    }

    private void Step(int d)
    {
        // At Maximum, a step up leaves Value unchanged but still raises ValueChanged.
        Value = Value + d;
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Commit()
    {
        // With limits 1–99, " 120 " becomes 99 and the text shows "99". With "abc", Value is kept
        // and Sync puts the old number back.
        if (int.TryParse(_box.Text.Trim(), out var v)) Value = v;
        Sync();
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Sync()
    {
        var s = Value.ToString();
        // The comparison avoids needless text writes that would fire TextChanged again and reset
        // the caret.
        if (_box.Text != s) _box.Text = s;
    }

    private void Box_LostFocus(object sender, RoutedEventArgs e) => Commit();

    private void Box_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Commit();
    }

    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase so the arrows step the value before the TextBox moves the
        // caret.
        if (e.Key == Key.Up) { Step(1); e.Handled = true; }
        else if (e.Key == Key.Down) { Step(-1); e.Handled = true; }
    }

    private void Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        // With Minimum 10, typing "1" is ignored, and then "15" is accepted. The inequality check
        // stops a second event for the same number.
        if (int.TryParse(_box.Text, out var v) && v >= Minimum && v <= Maximum && v != Value)
        {
            // The value is already known to be in range, so it is stored directly without going
            // through the clamping setter.
            SetValue(ValueProperty, v);
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    // 把自动化 Id 加后缀传给输入框, 便于自动化脚本定位
    private void Box_Loaded(object sender, RoutedEventArgs e)
    {
        // An Id of "Copies" gives the inner box "Copies_Text".
        var id = AutomationProperties.GetAutomationId(this);
        if (!string.IsNullOrEmpty(id))
            AutomationProperties.SetAutomationId(_box, id + "_Text");
    }
}
