/*
 * STAND-IN for the HandyControl WPF library, which NuGet does not serve here. It holds only what
 * the invoice printer uses, under the library's XAML namespace: a Window to derive from and a
 * NumericUpDown that edits a number between Minimum and Maximum.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]
[assembly: XmlnsPrefix("https://handyorg.github.io/handycontrol", "hc")]

namespace HandyControl.Controls;

public class Window : System.Windows.Window
{
}

/// <summary>A text box holding a number; Up and Down step it by one, and typed text is clamped on leaving.</summary>
public class NumericUpDown : TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericUpDown),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, _) => ((NumericUpDown)d).Show(),
            (d, v) => ((NumericUpDown)d).Clamp((double)v)));
    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue));
    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => (double)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

    public NumericUpDown() => Show();

    private double Clamp(double v) => Math.Max(Minimum, Math.Min(Maximum, v));

    private void Show() => Text = Value.ToString(CultureInfo.CurrentCulture);

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.Down) { Value += e.Key == Key.Up ? 1 : -1; e.Handled = true; }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnLostFocus(RoutedEventArgs e)
    {
        if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)) Value = v;
        Show();
        base.OnLostFocus(e);
    }
}
