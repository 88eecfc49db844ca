/*
 * Converts one document to PDF by starting the matching Office application through COM on a
 * dedicated background thread, while the calling thread polls that thread until it finishes. Each
 * format helper opens the file, writes the PDF and closes the document in a finally block, and the
 * worker always asks the application to quit and releases it. Process IDs recorded before the
 * start let cancellation or timeout kill only instances that appeared later. Worker failures are
 * carried back in a captured exception and rethrown as PrintException, with password failures
 * given their own message.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Formats;

public static class OfficeConverter
{
    /// <summary>
    /// Shared by every call and checked only in the polling loop, so a conversion can run up to
    /// about 200 ms past it.
    /// </summary>
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(120);

    public static void Convert(string path, FormatKind kind, string? password, string outPdf, CancellationToken ct)
    {
        // Any kind other than Word or Excel falls through to PowerPoint.
        var (progId, procName, displayName) = kind switch
        {
            FormatKind.Word => ("Word.Application", "WINWORD", "Microsoft Word"),
            FormatKind.Excel => ("Excel.Application", "EXCEL", "Microsoft Excel"),
            _ => ("PowerPoint.Application", "POWERPNT", "Microsoft PowerPoint"),
        };
        var type = Type.GetTypeFromProgID(progId)
            ?? throw new PrintException(L.F("未检测到 {0}，无法打印该文件（需要安装 Microsoft Office）", displayName));

        // Taken before the instance is created, so the kill loop can skip processes that were
        // already running.
        var preexisting = Process.GetProcessesByName(procName).Select(p => p.Id).ToHashSet();
        // Written only by the worker and read after Join has returned.
        Exception? error = null;
        var thread = new Thread(() =>
        {
            object? app = null;
            try
            {
                app = Activator.CreateInstance(type);
                switch (kind)
                {
                    case FormatKind.Word: Word(app!, path, password, outPdf); break;
                    case FormatKind.Excel: Excel(app!, path, password, outPdf); break;
                    default: PowerPoint(app!, path, password, outPdf); break;
                }
            }
            catch (Exception e) { error = e; }
            finally
            {
                // Errors here are swallowed so that release still runs and cleanup never replaces
                // the conversion error.
                try { app?.GetType().InvokeMember("Quit", System.Reflection.BindingFlags.InvokeMethod, null, app, null); } catch { }
                if (app != null) try { Marshal.FinalReleaseComObject(app); } catch { }
            }
        });
        // Background, so a hung worker that outlives the timeout path cannot keep the process
        // alive.
        thread.IsBackground = true;
        thread.Name = "OfficeConvert";
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        var sw = Stopwatch.StartNew();
        // Polls every 200 ms; a successful join ends the loop and falls through to the error
        // check.
        while (!thread.Join(200))
        {
            if (ct.IsCancellationRequested || sw.Elapsed > Timeout)
            {
                foreach (var p in Process.GetProcessesByName(procName))
                {
                    if (preexisting.Contains(p.Id)) continue;
                    try { p.Kill(); } catch { }
                }
                thread.Join(5000);
                // Cancellation wins over timeout; otherwise, with the default 120 s, the message
                // shows 120.
                ct.ThrowIfCancellationRequested();
                throw new PrintException(L.F("{0} 转换超时（{1:0} 秒）", displayName, Timeout.TotalSeconds));
            }
        }
        if (error != null)
        {
            // Prefers the inner exception's message when one exists.
            var msg = error.InnerException?.Message ?? error.Message;
            // Text match on the message, case-insensitive for the English word.
            if (msg.Contains("password", StringComparison.OrdinalIgnoreCase) || msg.Contains("密码"))
                throw new PrintException(L.T("文档受密码保护，请在“单独设置”中填写正确密码"), error);
            throw new PrintException(L.F("{0} 转换失败：{1}", displayName, msg), error);
        }
    }

    private static void Word(object app, string path, string? password, string outPdf)
    {
        dynamic d = app;
        d.Visible = false;
        d.DisplayAlerts = 0;
        try { d.AutomationSecurity = 3; } catch { }
        dynamic doc = d.Documents.Open(path, false, true, false, password ?? "", "", true,
            Type.Missing, Type.Missing, Type.Missing, Type.Missing, false, false, Type.Missing, true);
        try { doc.ExportAsFixedFormat(outPdf, 17, false, 0); }
        finally { doc.Close(0); }
    }

    private static void Excel(object app, string path, string? password, string outPdf)
    {
        dynamic d = app;
        d.Visible = false;
        d.DisplayAlerts = false;
        try { d.AutomationSecurity = 3; } catch { }
        // The password argument is passed only when one was given.
        dynamic wb = password != null ? d.Workbooks.Open(path, 0, true, Type.Missing, password) : d.Workbooks.Open(path, 0, true);
        try { wb.ExportAsFixedFormat(0, outPdf); }
        finally { wb.Close(false); }
    }

    private static void PowerPoint(object app, string path, string? password, string outPdf)
    {
        dynamic d = app;
        try { d.DisplayAlerts = 1; } catch { }
        try { d.AutomationSecurity = 3; } catch { }
        // The password is appended to the path after "::" rather than passed as a separate
        // argument.
        var file = password == null ? path : path + "::" + password;
        dynamic pres = d.Presentations.Open(file, -1, 0, 0);
        try { pres.SaveAs(outPdf, 32); }
        finally { pres.Close(); }
    }
}
