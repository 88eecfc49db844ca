/*
 * Sends exceptions to TraceManager.Default while the app runs and shuts that tracer down on exit.
 */
using System;
using System.Windows;
using Helper.Common;

namespace BatchPrint;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException, true);
        System.Windows.Forms.Application.ThreadException += (s, args) =>
        {
            //记录异常信息
            TraceManager.Default.Error(args.Exception,true);
        };
        // First-chance events fire at every throw, before any catch runs, so exceptions that are
        // later handled get logged too.
        AppDomain.CurrentDomain.FirstChanceException += (sender, args) => TraceManager.Default.Error(args.Exception);
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        TraceManager.Default.Shutdown();
        base.OnExit(e);
    }

}
