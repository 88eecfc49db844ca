/*
 * The main window, built in code like the other views. It holds the document list as DocumentRows
 * over DocumentItems, the global PrintSettings and the chosen printer, and opens every other
 * window: adding files and folders, importing a list, per-item and global settings, the estimate,
 * printing through PrintRunner with progress on the rows and the job-done summary, the report,
 * the licence, About and the language choice. Page counts are read in the background. Settings,
 * printer and language are kept in one JSON file in the user's data folder. The command line it
 * is given adds its documents, settings and printer, and --print starts the run at once; with
 * --exit the program then ends with the run's exit code.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BatchPrint.App.Controls;
using BatchPrint.App.Models;
using BatchPrint.Core.Cli;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Layout;
using BatchPrint.Core.Lists;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;
using BatchPrint.Core.Printing;
using BatchPrint.Core.Reports;
using Microsoft.Win32;

namespace BatchPrint.App.Views;

/// <summary>
/// Main window of the program. The list lives in _rows, and each row wraps a DocumentItem that
/// holds a reference to the current _global settings. Every action reads from or writes to these
/// two fields; the one exception is a print run, which works on a snapshot of the rows taken when
/// it starts.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>保存在用户数据目录中的窗口状态。</summary>
    private sealed class SavedState
    {
        public string? Language { get; set; }
        public string? Printer { get; set; }
        /// <summary>
        /// Left null when nothing was saved; the constructor passes it to cli.BuildSettings to
        /// build the starting settings.
        /// </summary>
        public PrintSettings? Settings { get; set; }
    }

    /// <summary>
    /// Recomputed on every access from AppPaths.DataDir, which sits in the roaming application-data
    /// folder under "BatchPrint".
    /// </summary>
    private static string StateFile => Path.Combine(AppPaths.DataDir, "window.json");

    private readonly CommandLine _cli;
    /// <summary>
    /// Bound to the grid as its ItemsSource, so adding or removing rows updates the list on screen
    /// directly. The Index values are kept 1-based and contiguous by Add and Remove.
    /// </summary>
    private readonly ObservableCollection<DocumentRow> _rows = new();
    private PrintSettings _global;
    private string _language;
    private DataGrid _grid = null!;
    private ComboBox _printers = null!;
    private TextBlock _status = null!;
    private Button _print = null!, _stop = null!;
    /// <summary>
    /// Non-null only while a print run is in progress; StartPrint, the Stop button, Closing and
    /// BuildUi all use it as the "running" flag.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Result of the most recent run; the Report button and the status line use it, and both stay
    /// inactive or empty until a run has finished.
    /// </summary>
    private RunResult? _last;
    /// <summary>
    /// Set when the window is closed during a run; StartPrint checks it after the run and closes
    /// the window itself.
    /// </summary>
    private bool _closeRequested;

    public MainWindow(CommandLine cli)
    {
        _cli = cli;
        var saved = Load();
        _language = saved.Language ?? Loc.Auto;
        // The saved settings are passed to the command line object, which builds the settings used
        // from now on.
        _global = cli.BuildSettings(saved.Settings);
        Title = L.T("批印通");
        Width = 1100;
        Height = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(FontFamilyProperty, "UiFont");
        AutomationProperties.SetAutomationId(this, "MainWindow");
        // Must run before Add below, because Add calls UpdateStatus, which writes to _status, and
        // BuildUi is what creates _status.
        BuildUi(cli.Printer ?? saved.Printer);

        // Items named on the command line are added at once; their problems are shown only after
        // the window has loaded.
        var (items, problems) = cli.BuildItems();
        Add(items);
        // A printer named on the command line that cannot be used is reported, and --print does not run.
        string? badPrinter = cli.Printer is null ? null : PrinterCatalog.Validate(cli.Printer);
        // Message windows, the estimate and the run wait for Loaded so they appear over a visible
        // window. The estimate dialog is modal, so with both options the run starts only after it
        // is closed.
        Loaded += (_, _) =>
        {
            if (problems.Count > 0) MessageWindow.Error(string.Join("\n", problems));
            if (cli.Estimate) ShowEstimate();
            // When badPrinter is null, StartPrint checks the selected printer itself, so a bad
            // command-line printer is reported exactly once by either branch.
            if (cli.Print) StartPrint(badPrinter);
            else if (badPrinter is not null) MessageWindow.Error(badPrinter);
        };
        Closing += (_, e) =>
        {
            // A running job is stopped first; the window closes once the run has ended.
            if (_cts is not null) { e.Cancel = true; _closeRequested = true; _cts.Cancel(); return; }
            // Runs only when no job is active. After a stopped run, StartPrint calls Close again,
            // this handler runs with _cts already null, and the state is saved then.
            Save();
        };
    }

    /// <summary>保存的界面语言；没有保存时为 null。</summary>
    public static string? SavedLanguage() => Load().Language;

    /// <summary>
    /// Any failure, such as a missing file or invalid JSON, gives an empty state whose fields are
    /// all null. A file that contains only JSON null also gives an empty state, through the ??
    /// operator.
    /// </summary>
    private static SavedState Load()
    {
        try { return JsonSerializer.Deserialize<SavedState>(File.ReadAllText(StateFile), Json.Options) ?? new(); }
        catch { return new(); }
    }

    /// <summary>
    /// Failures are logged rather than thrown, because Save is called from Closing, from a language
    /// change and from the settings dialog.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            // Printer is stored as null when nothing is selected, so the next start falls back to
            // the system default.
            File.WriteAllText(StateFile, JsonSerializer.Serialize(new SavedState
            {
                Language = _language,
                Printer = _printers.SelectedItem as string,
                Settings = _global,
            }, Json.Options));
        }
        catch (Exception e) { Log.Write("保存窗口设置失败：" + e.Message); }
    }

    /// <summary>
    /// Empty string when no printer is selected or installed; PrinterCatalog.Validate then receives
    /// "".
    /// </summary>
    private string Printer => _printers.SelectedItem as string ?? "";

    /// <summary>
    /// A copied list, so callers can remove these rows from _rows while looping over it.
    /// </summary>
    private List<DocumentRow> Selected => _grid.SelectedItems.Cast<DocumentRow>().ToList();

    // ------------------------------------------------------------------ layout ---

    private void BuildUi(string? printer)
    {
        // Set again because BuildUi runs a second time after a language change, and the title must
        // pick up the new text.
        Title = L.T("批印通");
        var bar = new WrapPanel { Margin = new Thickness(6) };
        bar.Children.Add(Tool("\uE8E5", L.T("添加文件"), "AddFiles", AddFiles));
        bar.Children.Add(Tool("\uE838", L.T("添加文件夹"), "AddFolder", AddFolder));
        bar.Children.Add(Tool("\uE8B5", L.T("导入列表"), "ImportList", ImportList));
        bar.Children.Add(Tool("\uE74D", L.T("移除"), "RemoveItems", () => Remove(Selected)));
        bar.Children.Add(Tool("\uE894", L.T("清空"), "ClearItems", () => Remove(_rows.ToList())));
        bar.Children.Add(Tool("\uE8A5", L.T("单独设置"), "ItemSettings", EditItems));
        bar.Children.Add(Tool("\uE713", L.T("打印设置"), "Settings", EditSettings));
        bar.Children.Add(Tool("\uE9D9", L.T("打印预估"), "Estimate", ShowEstimate));
        // Does nothing until a run has produced _last.
        bar.Children.Add(Tool("\uE9F9", L.T("详细报告"), "Report", () => { if (_last is not null) new ReportWindow(_last).ShowDialog(); }));
        bar.Children.Add(Tool("\uE192", L.T("许可证"), "License", () => new LicenseWindow().ShowDialog()));
        bar.Children.Add(Tool("\uE946", L.T("关于"), "About", () => new AboutWindow().ShowDialog()));

        var languages = new ComboBox { Width = 130, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(languages, "Language");
        languages.Items.Add(new Opt(L.T("自动"), Loc.Auto));
        foreach (var l in Loc.Languages) languages.Items.Add(new Opt(l.NativeName, l.Code));
        // The box shows the language in effect, which --lang may have set instead of the saved choice.
        languages.SelectedItem = languages.Items.Cast<Opt>().FirstOrDefault(o => Equals(o.Value, Loc.Preference)) ?? languages.Items[0];
        languages.SelectionChanged += (_, _) =>
        {
            // Picking the language already in effect returns early, so no save or rebuild happens.
            if (languages.SelectedItem is not Opt { Value: string code } || code == Loc.Preference) return;
            _language = code;
            Loc.Set(code);
            LocFonts.Apply();
            Save();
            // Views built in code read their texts once, so the window is built again.
            BuildUi(Printer);
        };
        bar.Children.Add(languages);

        // The grid is rebuilt on each BuildUi call but keeps the same _rows collection, so the
        // list survives a language change.
        _grid = Ui.Grid("DocumentGrid");
        _grid.ItemsSource = _rows;
        _grid.Columns.Add(Ui.Col("#", "Index", 40, right: true));
        // The badge cell is a TextBlock template built through FrameworkElementFactory. Its text
        // and background come from the row's Badge and BadgeBrush, and the text is always white.
        var badge = new FrameworkElementFactory(typeof(TextBlock));
        badge.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Badge"));
        badge.SetBinding(TextBlock.BackgroundProperty, new System.Windows.Data.Binding("BadgeBrush"));
        badge.SetValue(TextBlock.ForegroundProperty, Brushes.White);
        badge.SetValue(TextBlock.PaddingProperty, new Thickness(4, 1, 4, 1));
        badge.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        _grid.Columns.Add(new DataGridTemplateColumn { Header = "", Width = new DataGridLength(44), CellTemplate = new DataTemplate { VisualTree = badge } });
        _grid.Columns.Add(Ui.Col(L.T("文档名称"), "Name", 2, star: true));
        _grid.Columns.Add(Ui.Col(L.T("类型"), "TypeName", 90));
        _grid.Columns.Add(Ui.Col(L.T("页数"), "PagesText", 50, right: true));
        _grid.Columns.Add(Ui.Col(L.T("份数"), "CopiesText", 50, right: true));
        var range = Ui.Col(L.T("页码范围"), "RangeText", 90);
        // The range and paper-source cells turn bold through BoldWhen, driven by the row's
        // RangeBold and PaperSourceBold flags.
        range.ElementStyle = BoldWhen("RangeBold");
        _grid.Columns.Add(range);
        var paperSource = Ui.Col(L.T("纸张来源"), "PaperSourceText", 100);
        paperSource.ElementStyle = BoldWhen("PaperSourceBold");
        _grid.Columns.Add(paperSource);
        _grid.Columns.Add(Ui.Col(L.T("大小"), "SizeText", 70, right: true));
        _grid.Columns.Add(Ui.Col(L.T("文件夹"), "Folder", 1, star: true));
        var glyph = new FrameworkElementFactory(typeof(TextBlock));
        glyph.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("StatusGlyph"));
        glyph.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("StatusBrush"));
        glyph.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("StatusTip"));
        glyph.SetValue(TextBlock.FontFamilyProperty, FindResource("IconFont"));
        glyph.SetValue(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        _grid.Columns.Add(new DataGridTemplateColumn { Header = L.T("状态"), Width = new DataGridLength(50), CellTemplate = new DataTemplate { VisualTree = glyph } });
        // A double-click opens the per-item settings for whatever is selected; with nothing
        // selected, EditItems returns without doing anything.
        _grid.MouseDoubleClick += (_, _) => EditItems();
        _grid.AllowDrop = true;
        // Only file drops are handled; any other dropped data is ignored.
        _grid.Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) AddPaths(paths);
        };

        _printers = new ComboBox { Width = 280, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 12, 0) };
        AutomationProperties.SetAutomationId(_printers, "Printer");
        List<string> installed;
        // If the printers cannot be listed, the error is logged and the box stays empty, so
        // Printer becomes "" and StartPrint's validation stops the run.
        try { installed = PrinterCatalog.List(); }
        catch (Exception e) { installed = []; Log.Write("读取打印机列表失败：" + e.Message); }
        _printers.ItemsSource = installed;
        // Selection order: a case-insensitive match of the requested name, then the system
        // default, then the first installed printer, and null when none are installed.
        _printers.SelectedItem = installed.FirstOrDefault(p => p.Equals(printer, StringComparison.OrdinalIgnoreCase))
                                 ?? installed.FirstOrDefault(p => p == PrinterCatalog.Default()) ?? installed.FirstOrDefault();
        _print = Ui.Primary(L.T("开始打印"), (_, _) => StartPrint(), "StartPrint");
        _stop = Ui.Secondary(L.T("停止"), (_, _) => _cts?.Cancel(), "StopPrint");
        // Taken from _cts rather than hard-coded, because a language change can rebuild the window
        // while a run is in progress.
        _stop.IsEnabled = _cts is not null;
        _print.IsEnabled = _cts is null;
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)FindResource("MutedTextBrush") };

        var bottom = new DockPanel { Margin = new Thickness(10, 8, 10, 10) };
        var printerRow = new StackPanel { Orientation = Orientation.Horizontal };
        printerRow.Children.Add(new TextBlock { Text = L.T("打印机："), VerticalAlignment = VerticalAlignment.Center });
        printerRow.Children.Add(_printers);
        printerRow.Children.Add(_status);
        bottom.Children.Add(printerRow);
        bottom.Children.Add(Ui.ButtonRow(_stop, _print));
        DockPanel.SetDock(bottom, Dock.Bottom);
        DockPanel.SetDock(bar, Dock.Top);

        var root = new DockPanel();
        root.Children.Add(bar);
        root.Children.Add(bottom);
        // In a DockPanel the last child fills the remaining space, so the grid is added after the
        // docked bars.
        root.Children.Add(_grid);
        Content = root;
        // Rows compute their display texts themselves, so they are refreshed to pick up the new
        // language.
        foreach (var r in _rows) r.Refresh();
        UpdateStatus();
    }

    /// <summary>单元格文字在行的 flag 属性为 true（设置了单独覆盖）时加粗。</summary>
    private static Style BoldWhen(string flag) => new(typeof(TextBlock))
    {
        Triggers = { new DataTrigger { Binding = new System.Windows.Data.Binding(flag), Value = true, Setters = { new Setter(TextBlock.FontWeightProperty, FontWeights.Bold) } } },
    };

    /// <summary>
    /// Builds one toolbar button from an icon glyph drawn in IconFont, a label and an automation
    /// id; the click calls the given action with no arguments.
    /// </summary>
    private Button Tool(string glyph, string text, string id, Action click)
    {
        var b = new Button
        {
            Style = (Style)FindResource("ToolbarButton"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock { Text = glyph, FontFamily = (FontFamily)FindResource("IconFont"), FontSize = 16, Foreground = (Brush)FindResource("NavyBrush") },
                    new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0) },
                },
            },
        };
        AutomationProperties.SetAutomationId(b, id);
        b.Click += (_, _) => click();
        return b;
    }

    private void UpdateStatus() =>
        _status.Text = L.F("共 {0} 个文档", _rows.Count) + (_last is null ? "" : "　" + L.F("上次：成功 {0} / 失败 {1}", _last.Succeeded, _last.Failed));

    // ------------------------------------------------------------------ list ---

    private void AddFiles()
    {
        // The filter lists the extensions of every FormatKind, archives included, as "*.ext"
        // patterns joined with ";".
        var exts = Enum.GetValues<FormatKind>().SelectMany(FormatRegistry.ExtensionsOf).Select(x => "*" + x);
        var d = new OpenFileDialog { Multiselect = true, Filter = L.T("支持的文档") + "|" + string.Join(";", exts) + "|" + L.T("所有文件") + "|*.*" };
        if (d.ShowDialog(this) == true) AddPaths(d.FileNames);
    }

    private void AddFolder()
    {
        var d = new OpenFolderDialog { Multiselect = true };
        if (d.ShowDialog(this) != true) return;
        AddFolders(d.FolderNames);
    }

    private void AddFolders(IReadOnlyList<string> folders)
    {
        // The dialog starts from the global IncludeSubfolders default. The choice made in it
        // applies only to this scan and is not written back to _global.
        var o = new FolderOptionsWindow(_global.IncludeSubfolders, folders) { Owner = this };
        if (o.ShowDialog() != true) return;
        // Each file found is passed through ArchiveExpander.ExpandItem, so an archive found in a
        // folder is added as the items it expands to.
        Add(folders.SelectMany(f => FolderScanner.Scan(f, o.IncludeSubfolders, o.Extensions))
            .SelectMany(p => ArchiveExpander.ExpandItem(new DocumentItem { Path = p })));
    }

    /// <summary>拖放或文件对话框给出的路径：文件夹走文件夹选项，文件直接加入（压缩包展开）。</summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        // Materialised once because the three filters below each enumerate the paths.
        var list = paths.ToList();
        var folders = list.Where(Directory.Exists).ToList();
        var unsupported = list.Where(p => File.Exists(p) && !FormatRegistry.IsSupported(p)).ToList();
        // Supported files are added first; folders then open their options dialog, and the list of
        // unsupported files is shown last. A path that is neither a file nor a folder is dropped
        // without a message.
        Add(list.Where(p => File.Exists(p) && FormatRegistry.IsSupported(p))
            .SelectMany(p => ArchiveExpander.ExpandItem(new DocumentItem { Path = p })));
        if (folders.Count > 0) AddFolders(folders);
        if (unsupported.Count > 0) MessageWindow.Error(string.Join("\n", unsupported.Select(p => L.T("不支持的文件：") + p)));
    }

    private void ImportList()
    {
        var d = new OpenFileDialog { Filter = L.T("文档列表 (*.bplist;*.txt;*.csv)|*.bplist;*.json;*.txt;*.csv") };
        if (d.ShowDialog(this) != true) return;
        ImportResult r;
        // Only FormatException is reported here, and it stops the import; any other exception from
        // ListIO.Load is not caught in this method.
        try { r = ListIO.Load(d.FileName); }
        catch (FormatException e) { MessageWindow.Error(e.Message); return; }
        Add(r.Items.SelectMany(ArchiveExpander.ExpandItem));
        // Missing files and the skipped count are shown as information after the readable items
        // have been added.
        var notes = r.Missing.Select(m => L.T("文件不存在：") + m).ToList();
        if (r.Unsupported > 0) notes.Add(L.F("已跳过 {0} 个不支持的文件", r.Unsupported));
        if (notes.Count > 0) MessageWindow.Info(string.Join("\n", notes));
    }

    /// <summary>
    /// Each new row gets Index = count + 1 at the moment it is added. With three rows already
    /// listed, two new items become rows 4 and 5.
    /// </summary>
    private void Add(IEnumerable<DocumentItem> items)
    {
        var added = new List<DocumentRow>();
        foreach (var it in items)
        {
            // The same path is listed once unless the settings allow duplicates.
            if (!_global.AllowDuplicates && _rows.Any(r => r.Item.Path.Equals(it.Path, StringComparison.OrdinalIgnoreCase))) continue;
            var row = new DocumentRow(it, _global) { Index = _rows.Count + 1 };
            _rows.Add(row);
            added.Add(row);
        }
        // Only the newly added rows are counted; rows already in the list keep their page counts.
        CountPages(added);
        UpdateStatus();
    }

    private void Remove(List<DocumentRow> rows)
    {
        foreach (var r in rows) _rows.Remove(r);
        // Renumbers after removal. Removing row 2 of 4 leaves rows numbered 1, 2 and 3.
        for (int i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
        UpdateStatus();
    }

    /// <summary>文档的页数；打不开的文件记为 -1。</summary>
    private static int PagesOf(DocumentItem it)
    {
        // The source is opened only to read PageCount and is disposed at once. For Office files
        // and web pages, opening includes a conversion, which is why this runs off the UI thread.
        try { using var src = FormatRegistry.Open(it.Path, it.Overrides?.Password); return src.PageCount; }
        catch { return -1; }
    }

    /// <summary>在后台读出页数。</summary>
    private void CountPages(List<DocumentRow> rows)
    {
        // -2 is set synchronously to mark "not yet read", which is distinct from -1 for a file
        // that could not be opened.
        foreach (var r in rows) r.PageCount = -2;
        // One background task reads the rows one after another. Each count is posted back to the
        // UI thread, because PageCount is bound to the grid.
        Task.Run(() =>
        {
            foreach (var r in rows)
            {
                int n = PagesOf(r.Item);
                Dispatcher.BeginInvoke(() => r.PageCount = n);
            }
        });
    }

    // ------------------------------------------------------------------ settings ---

    private void EditItems()
    {
        var sel = Selected;
        if (sel.Count == 0) return;
        // Only the selected items are passed to the dialog, together with the global settings and
        // the current printer.
        var w = new ItemSettingsWindow(sel.Select(r => r.Item).ToList(), _global, Printer) { Owner = this };
        if (w.ShowDialog() != true) return;
        foreach (var r in sel) r.Refresh();
        // A changed password can change whether a file opens at all, so those rows are counted
        // again.
        if (w.PasswordChanged) CountPages(sel);
    }

    private void EditSettings()
    {
        // Estimate is passed as a delegate, so the settings dialog can estimate with settings that
        // have not been applied yet.
        var w = new SettingsWindow(_global, Printer, Estimate) { Owner = this };
        if (w.ShowDialog() != true) return;
        _global = w.Result;
        // Every row is given the new settings object, because each row keeps a reference to the
        // global settings.
        foreach (var r in _rows) r.SetGlobal(_global);
        Save();
    }

    /// <summary>按给定设置预估整个列表；页数未知的文件当场读取。</summary>
    private (List<EstimateRow>, int, int) Estimate(PrintSettings s)
    {
        var items = _rows.Select(r => r.Item).ToList();
        // Rows still pending (-2) or failed (-1) are read synchronously here; a file that still
        // fails to open is passed to Estimator as -1.
        var counts = _rows.Select(r => r.PageCount >= 0 ? r.PageCount : PagesOf(r.Item)).ToList();
        var rows = Estimator.Estimate(items, counts, s, out int sheets, out _);
        // The side count adds one when a report page is enabled. For example, 10 document sides
        // with ReportPage on gives 11.
        return (rows, rows.Sum(r => r.Sides) + (s.ReportPage ? 1 : 0), sheets);
    }

    private void ShowEstimate()
    {
        var (rows, sides, sheets) = Estimate(_global);
        new EstimateWindow(rows, sides, sheets) { Owner = this }.ShowDialog();
    }

    // ------------------------------------------------------------------ printing ---

    /// <summary>printerProblem: the command-line printer's problem, which stops the run like an unusable chosen printer.</summary>
    private async void StartPrint(string? printerProblem = null)
    {
        // Ignores a second start while a run is still in progress.
        if (_cts is not null) return;
        // Checked in order: an empty list, then the command-line printer problem, then validation
        // of the selected printer. A non-null string from any of them stops the run.
        if ((_rows.Count == 0 ? L.T("没有可打印的文件") : printerProblem ?? PrinterCatalog.Validate(Printer)) is { } bad)
        {
            MessageWindow.Error(bad);
            // With --exit a run that cannot start ends the program like bpcli's bad arguments.
            if (_cli.Exit) Application.Current.Shutdown(2);
            return;
        }

        // The runner reports items by index, so indices are resolved against this snapshot. They
        // stay valid even if rows are removed from the list during the run.
        var rows = _rows.ToList();
        foreach (var r in rows) r.ResetStatus();
        var runner = new PrintRunner();
        // The runner raises its events on the worker thread, so every update is posted to the UI
        // thread.
        runner.ItemStarted += i => Dispatcher.BeginInvoke(() => rows[i].Status = ItemStatus.Processing);
        runner.ItemFinished += ir => Dispatcher.BeginInvoke(() =>
        {
            rows[ir.Index].Status = ir.Status;
            rows[ir.Index].Error = ir.Error;
        });
        runner.Progress += (n, total, name) => Dispatcher.BeginInvoke(() => _status.Text = $"[{n}/{total}] {name}");

        _cts = new CancellationTokenSource();
        _print.IsEnabled = false;
        _stop.IsEnabled = true;
        // The printer name and settings are read on the UI thread before Task.Run. The combo box
        // cannot be read from the worker thread, and _global may be replaced while the run is
        // going.
        string printer = Printer;
        var settings = _global;
        RunResult result;
        try
        {
            result = await Task.Run(() => runner.Run(rows.Select(r => r.Item).ToList(), printer, settings, _cts.Token));
        }
        finally
        {
            // The buttons are restored and _cts cleared whether the run returns or throws.
            _cts.Dispose();
            _cts = null;
            _print.IsEnabled = true;
            _stop.IsEnabled = false;
        }
        _last = result;
        UpdateStatus();
        // A CSV report is written only when the command line asked for one.
        if (_cli.ReportCsv is not null) ReportCsv.Write(_cli.ReportCsv, result);
        if (_cli.Exit)
        {
            Save();
            // The state is saved explicitly, because shutting down this way ends the program with
            // the run's exit code instead of going through the normal close.
            Application.Current.Shutdown(result.ExitCode);
            return;
        }
        // Closing was asked for during the run: the window closes now, without the job-done window.
        if (_closeRequested) { Close(); return; }
        // A fatal error replaces the job-done window.
        if (result.FatalError is not null) { MessageWindow.Error(result.FatalError); return; }

        var done = new JobDoneWindow(result, _global.RemoveSuccessfulDefault) { Owner = this };
        done.ShowDialog();
        // Only rows of this run that succeeded are removed, and Remove renumbers what remains.
        if (done.RemoveSucceeded) Remove(rows.Where(r => r.Status == ItemStatus.Succeeded).ToList());
        if (done.ShowReport) new ReportWindow(result) { Owner = this }.ShowDialog();
    }
}
