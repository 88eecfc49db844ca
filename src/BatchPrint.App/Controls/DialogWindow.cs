/*
 * Builds a borderless dialog shell: the constructor applies a shared style, replaces the system
 * frame with a WindowChrome whose top 36 pixels act as a draggable caption, and wires a close
 * command, Escape handling and owner selection. The template's close button is made clickable only
 * after load, once the template exists. IconGlyph and SideWidth are dependency properties so the
 * style's template can bind to them.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using BatchPrint.Core.Localization;

namespace BatchPrint.App.Controls;

/// <summary>无系统标题栏的对话框外壳: 自绘关闭钮、Esc 关闭、以可见主窗为所有者。</summary>
public class DialogWindow : Window
{
    public DialogWindow()
    {
        // The style must already be in application resources, because Application.FindResource
        // throws when the key is missing.
        Style = (Style)Application.Current.FindResource("DialogWindowStyle");
        // Centring relies on Owner, which is assigned at the end of the constructor.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 36,
            ResizeBorderThickness = new Thickness(4),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
            CornerRadius = new CornerRadius(0),
        });
        // 自绘关闭钮使用的关闭命令
        CommandBindings.Add(new CommandBinding(CloseCommand, (_, _) =>
        {
            // 二次确认对话框不能用自定义关闭命令撤掉 OK/Cancel 的结果
            if (DialogResult == null) Close();
        }));
        Loaded += (_, _) =>
        {
            // GetTemplateChild only finds parts after the template is applied, hence Loaded.
            // Inside the chrome caption area the button would get no clicks unless marked hit-test
            // visible.
            if (GetTemplateChild("PART_Close") is System.Windows.Controls.Button close)
                WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        };
        // Esc 关闭对话框
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown runs before the focused control handles Escape. Closing without a
            // DialogResult makes ShowDialog return false.
            if (e.Key == Key.Escape)
                Close();
        };
        // WPF refuses an owner that has never been shown. The self-check covers the case where
        // this dialog is itself the main window.
        if (Application.Current.MainWindow is { } owner && owner.IsVisible && owner != this)
            Owner = owner;
    }

    public static readonly RoutedCommand CloseCommand = new("CloseDialog", typeof(DialogWindow));

    public static readonly DependencyProperty IconGlyphProperty = DependencyProperty.Register(
        nameof(IconGlyph), typeof(string), typeof(DialogWindow),
        new PropertyMetadata("\uE749"));

    public static readonly DependencyProperty SideWidthProperty = DependencyProperty.Register(
        nameof(SideWidth), typeof(GridLength), typeof(DialogWindow),
        new PropertyMetadata(new GridLength(64)));

    public string IconGlyph
    {
        get => (string)GetValue(IconGlyphProperty);
        set => SetValue(IconGlyphProperty, value);
    }

    public GridLength SideWidth
    {
        get => (GridLength)GetValue(SideWidthProperty);
        set => SetValue(SideWidthProperty, value);
    }
}
