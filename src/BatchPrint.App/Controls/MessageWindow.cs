/*
 * Builds a message box in code on top of DialogWindow and shows it modally through static helpers.
 * Info and Error show only an OK button and return nothing. Confirm adds Cancel and returns true
 * only when OK is clicked; Cancel, Escape or the close button all count as false.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BatchPrint.Core;
using BatchPrint.Core.Localization;

namespace BatchPrint.App.Controls;

/// <summary>自绘消息框 + 静态便捷调用。可能的结果 true=确定 false=取消(赋 DialogResult)。</summary>
public sealed class MessageWindow : DialogWindow
{
    private MessageWindow(string title, string message, string glyph, bool confirm, string okText)
    {
        Title = title;
        IconGlyph = glyph;
        AutomationProperties.SetAutomationId(this, "MessageWindow");
        Width = 460;
        // Width is fixed and height follows the wrapped message, so long text grows the dialog
        // downward.
        SizeToContent = SizeToContent.Height;

        var root = new DockPanel { Margin = new Thickness(20, 18, 20, 16) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        // IsDefault lets Enter press OK from anywhere in the dialog.
        var ok = new Button { Content = okText, Style = (Style)FindResource("PrimaryButton"), IsDefault = true };
        // 自动化脚本靠此 Id 定位确定钮
        ok.SetValue(AutomationProperties.AutomationIdProperty, "MessageOk");
        // Assigning DialogResult on a modal window also closes it.
        ok.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(ok);
        if (confirm)
        {
            // IsCancel maps Escape to this button. Without confirm, Escape is still handled by the
            // base class's key handler.
            var cancel = new Button { Content = L.T("取消"), Style = (Style)FindResource("SecondaryButton"), IsCancel = true, Margin = new Thickness(10, 0, 0, 0) };
            cancel.Click += (_, _) => DialogResult = false;
            buttons.Children.Add(cancel);
        }
        // DockPanel fills the last child, so buttons are docked bottom first and the message added
        // last takes the remaining space.
        root.Children.Add(buttons);
        root.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 20 });
        Content = root;
    }

    public static void Info(string message, string? title = null)
        => new MessageWindow(title ?? L.T("信息"), message, "\uE946", false, L.T("确定")).ShowDialog();

    public static void Error(string message, string? title = null)
        => new MessageWindow(title ?? L.T("错误"), message, "\uE783", false, L.T("确定")).ShowDialog();

    /// <summary>
    /// ShowDialog returns a nullable bool, and the comparison turns null (closed without a choice)
    /// into false.
    /// </summary>
    public static bool Confirm(string message, string? title = null, string? okText = null)
        => new MessageWindow(title ?? L.T("确认"), message, "\uE897", true, okText ?? L.T("确定")).ShowDialog() == true;
}
