/*
 * Starts the application by choosing the interface language, applying localized fonts, parsing the
 * command line and opening the main window with the parsed options. Bad arguments show the usage
 * text and end the process with exit code 2. Unhandled exceptions on the UI thread are logged and
 * shown in a message instead of ending the process, and a flag stops a failing error dialog from
 * reporting itself again.
 */
using System.Windows;
using BatchPrint.Core.Printing;

namespace BatchPrint.App;

public partial class App : System.Windows.Application
{
    private bool _inHandler;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Registered before the language, parsing and window steps so that errors from the windows
        // created later also reach the handler.
        DispatcherUnhandledException += OnUnhandled;

        try
        {
            // Only the language is read here, before the full parse, so the argument-error message
            // below is already localized. A language given on the command line takes precedence
            // over the saved choice.
            Core.Localization.Loc.Set(
                Core.Cli.CommandLine.PeekLang(e.Args)
                ?? Views.MainWindow.SavedLanguage());
        }
        catch
        {
            // Any failure while reading the language falls back to "auto" so startup can continue.
            Core.Localization.Loc.Set("auto");
        }

        // 应用本地化字体覆盖 —— 必须在任何窗口创建之前。
        Controls.LocFonts.Apply();

        Views.MainWindow main;
        try
        {
            // The window builds the settings and the list from the command line, which throws for
            // an unknown or unconvertible --set and an unreadable --settings or --list file.
            main = new Views.MainWindow(Core.Cli.CommandLine.Parse(e.Args));
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Controls.MessageWindow.Error(ex.Message + System.Environment.NewLine
                + System.Environment.NewLine + Core.Cli.CommandLine.Usage
                    .Replace("bpcli", "BatchPrint"),
                Core.Localization.L.T("命令行参数错误"));
            Shutdown(2);
            return;
        }

        MainWindow = main;
        main.Show();
    }

    // 界面线程上的未处理异常：记录日志并提示，而不是直接崩溃。
    private void OnUnhandled(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Core.Printing.Log.Write("未处理异常：" + e.Exception);
        e.Handled = true; // 避免直接崩溃。
        // If showing the error itself throws and re-enters this handler, the nested call only
        // logs, which avoids an endless chain of error dialogs.
        if (_inHandler) return;
        _inHandler = true;
        try
        {
            // 自定义消息窗口失败时退回系统 MessageBox。
            try
            {
                Controls.MessageWindow.Error(Core.Localization.L.T("发生未预期的错误：") + e.Exception.Message, null);
            }
            catch
            {
                MessageBox.Show(Core.Localization.L.T("发生未预期的错误：") + e.Exception.Message,
                    Core.Localization.L.T("批印通"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally { _inHandler = false; }
    }
}
