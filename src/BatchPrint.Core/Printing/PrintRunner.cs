/*
 * Prints a batch of documents through System.Drawing printing and records one ItemResult per
 * document. Run clones and normalises the settings and checks the printer. It then calls
 * RunPerDocument, which opens each document and prints it as its own Job in the order
 * SheetPlanner.Order gives, or RunSingleJob, which opens every document first and joins all their
 * planned sheets into one Job. The nested Job builds one PrintDocument per Execute call:
 * QueryPageSettings sets paper, orientation, colour and tray for each sheet, and PrintPage draws
 * the sheet at the shared index idx. OutputPath and _reserved keep output file names unique across
 * all jobs of one runner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;

using BatchPrint.Core.Formats;
using BatchPrint.Core.Layout;
using BatchPrint.Core.Licensing;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Lists;
using BatchPrint.Core.Model;
using BatchPrint.Core.Rendering;
using Drawing = System.Drawing;

namespace BatchPrint.Core.Printing;

/// <summary>执行一次批量打印：生成作业、驱动打印机、跟踪每个文档的结果。</summary>
public sealed class PrintRunner
{
    /// <summary>
    /// Output paths already handed out by this runner, compared case-insensitively, so two jobs
    /// never get the same name even before either file exists on disk. Entries are only ever added,
    /// so names stay reserved across later Run calls on the same instance.
    /// </summary>
    readonly HashSet<string> _reserved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Raised with the document index when that document starts processing.
    /// </summary>
    public event Action<int>? ItemStarted;
    /// <summary>
    /// Raised when a document reaches its final state; in single-job mode a document that fails to
    /// open raises it at once, before the job prints.
    /// </summary>
    public event Action<ItemResult>? ItemFinished;
    /// <summary>
    /// In per-document mode the total counts every pass of every document, so it can exceed the
    /// number of documents.
    /// </summary>
    public event Action<int, int, string>? Progress;   // 已完成 / 总数 / 当前文档

    public RunResult Run(IReadOnlyList<DocumentItem> items, string printer, PrintSettings global, CancellationToken ct = default)
    {
        // The clone keeps Normalize from changing the caller's settings object.
        global = global.Clone();
        global.Normalize();
        // Results are created for all items up front and in order, so result.Items[i] always
        // belongs to items[i]; both run modes look results up by document position.
        var result = new RunResult
        {
            Printer = printer,
            Started = DateTime.Now,
            Items = items.Select((it, i) => new ItemResult
            {
                Index = i,
                Name = it.Name,
                Path = it.Path,
                TypeName = FormatRegistry.Get(it.Path)?.TypeName ?? L.T("未知"),
            }).ToList(),
        };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A non-null message means the printer can't be used: every document is marked failed with
        // it, nothing prints and no item events are raised.
        var fatal = PrinterCatalog.Validate(printer);
        if (fatal != null)
        {
            result.FatalError = fatal;
            foreach (var r in result.Items)
            {
                r.Status = ItemStatus.Failed;
                r.Error = fatal;
            }
            Log.Write($"运行失败：{fatal}");
            return result;
        }

        // File output needs both a file-type printer and a non-blank folder; otherwise every
        // output path stays null and the driver handles output.
        var toFile = PrinterCatalog.IsFileOutput(printer) && !string.IsNullOrWhiteSpace(global.OutputFolder);
        if (toFile)
        {
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(global.OutputFolder);
        }

        Log.Write($"开始打印：{items.Count} 个文档 → {printer}{(toFile ? "（输出到 " + global.OutputFolder + "）" : "")}");
        try
        {
            if (global.SingleJob)
            {
                RunSingleJob(items, printer, global, toFile, result, ct);
            }
            else
            {
                RunPerDocument(items, printer, global, toFile, result, ct);
            }

            // In per-document mode the report is a separate job printed after all documents.
            // Single-job mode puts the report sheet inside its own job instead, so it is skipped
            // here, and it is also skipped once cancelled.
            if (global.ReportPage && !global.SingleJob && !ct.IsCancellationRequested)
            {
                var reportSheet = new Sheet { Kind = SheetKind.Report };
                // Index items.Count + 1 numbers the report after the last document for the name
                // macros; Rep stays default, so no pass suffix is added.
                var job = new Job(this, printer, global, L.T("打印报告"), toFile ? OutputPath(global, printer, new MacroContext { DisplayName = L.T("打印报告") + ".pdf", Index = items.Count + 1 }) : null)
                {
                    Result = result,
                };
                job.Sheets.Add(reportSheet);
                try
                {
                    job.Execute(ct);
                    if (job.OutputFile != null)
                    {
                        result.Outputs.Add(job.OutputFile);
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Every document has printed by now, so a failed report is logged and the run
                    // goes on to post-processing.
                    Log.Write($"打印报告失败：{Friendly(ex)}");
                }
            }
        }
        catch (OperationCanceledException) { }

        // Anything still pending or mid-processing is marked cancelled and gets its ItemFinished,
        // so listeners see a final state for every document.
        if (ct.IsCancellationRequested)
        {
            result.Cancelled = true;
            foreach (var r in result.Items.Where(r => r.Status is ItemStatus.Pending or ItemStatus.Processing))
            {
                r.Status = ItemStatus.Cancelled;
                r.Error = L.T("用户已停止打印");
                ItemFinished?.Invoke(r);
            }
        }
        // Runs after the cancellation step, so it sees final statuses.
        PostProcessor.Apply(items, result, global);
        result.Elapsed = sw.Elapsed;
        Log.Write($"打印结束：成功 {result.Succeeded}，失败 {result.Failed}，取消 {result.CancelledCount}，用时 {result.Elapsed:hh\\:mm\\:ss}");
        foreach (var r in result.Items.Where(r => r.Status == ItemStatus.Failed))
        {
            Log.Write($"  失败：{r.Path} —— {r.Error}");
        }
        return result;
    }

    /// <summary>按分遍顺序逐个打印：每个文档每遍一个打印作业。</summary>
    void RunPerDocument(IReadOnlyList<DocumentItem> items, string printer, PrintSettings global, bool toFile, RunResult result, CancellationToken ct)
    {
        // Order yields (pass, document) pairs; the list is built in full so its Count can be the
        // progress total.
        var seq = SheetPlanner.Order(items.Count, global).ToList();
        int done = 0;
        foreach (var (repIndex, docIndex) in seq)
        {
            ct.ThrowIfCancellationRequested();
            done++;
            var item = items[docIndex];
            var ir = result.Items[docIndex];
            // A document that failed on an earlier pass is skipped on later passes, but its pair
            // still counts toward done.
            if (ir.Status == ItemStatus.Failed)
            {
                continue;
            }

            ir.Status = ItemStatus.Processing;
            ItemStarted?.Invoke(docIndex);
            Progress?.Invoke(done, seq.Count, item.Name);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Item overrides merged over the global settings; used for planning and page setup
                // of this document only.
                var s = item.Effective(global);
                // The source is disposed when this try block ends, after Execute has drawn every
                // sheet from it.
                using var src = FormatRegistry.Open(item.Path, item.Overrides?.Password, ct);
                ir.SourcePages = src.PageCount;
                // The plan supplies the sheets to draw, the count of printed sides, and the copy
                // count and collation handed to the driver.
                var plan = SheetPlanner.PlanDocument(new PlanInput { Doc = docIndex, PageCount = src.PageCount, Settings = s }, global);

                // Index and Rep are 1-based for the macros; Rep above 1 also makes OutputPath add
                // a pass suffix.
                var mc = new MacroContext
                {
                    FilePath = item.Path,
                    DisplayName = item.Name,
                    Index = docIndex + 1,
                    Rep = repIndex + 1,
                    Pages = src.PageCount,
                };
                var jobName = Macros.Expand(global.JobNameTemplate, mc);
                string? outFile = toFile ? OutputPath(global, printer, mc) : null;

                // Sources and Effective hold only this document, keyed by its index, because
                // sheets refer to documents by index.
                var job = new Job(this, printer, global, jobName, outFile)
                {
                    DriverCopies = plan.DriverCopies,
                    Collate = plan.DriverCollate,
                    Duplex = s.Duplex,
                    Color = s.ColorMode,
                    Items = items,
                    Result = result,
                    Sources = { [docIndex] = src },
                    Effective = { [docIndex] = s },
                };
                job.Sheets.AddRange(plan.Sheets);
                job.Execute(ct);
                // PrintedSides adds up over passes, as Elapsed does below.
                ir.PrintedSides += plan.Sides;
                if (outFile != null)
                {
                    ir.Outputs.Add(outFile);
                    result.Outputs.Add(outFile);
                }

                // Cancellation noticed after Execute returned still marks this document cancelled.
                ir.Status = ct.IsCancellationRequested ? ItemStatus.Cancelled : ItemStatus.Succeeded;
                if (ir.Status == ItemStatus.Cancelled)
                {
                    ir.Error = L.T("用户已停止打印");
                }
            }
            catch (OperationCanceledException)
            {
                ir.Status = ItemStatus.Cancelled;
                ir.Error = L.T("用户已停止打印");
            }
            catch (Exception ex)
            {
                ir.Status = ItemStatus.Failed;
                ir.Error = Friendly(ex);
            }
            ir.Elapsed += sw.Elapsed;
            ItemFinished?.Invoke(ir);
            // Rethrowing stops the remaining pairs; Run catches it and marks the rest cancelled.
            if (ir.Status == ItemStatus.Cancelled)
            {
                throw new OperationCanceledException();
            }
        }
    }

    /// <summary>合并作业：全部文档与分遍的页面连成一个打印作业（各文档的份数以重复页面实现）。</summary>
    void RunSingleJob(IReadOnlyList<DocumentItem> items, string printer, PrintSettings global, bool toFile, RunResult result, CancellationToken ct)
    {
        // One output name for the whole job; Rep stays default, so no pass suffix is added.
        var mc = new MacroContext { DisplayName = L.T("合并作业") + ".pdf", FilePath = L.T("合并作业") + ".pdf", Index = 1 };
        var job = new Job(this, printer, global, L.T("批印通 - 单一作业") + " " + DateTime.Now.ToString("yyyyMMdd-HHmmss"),
            toFile ? OutputPath(global, printer, mc) : null)
        {
            Duplex = global.Duplex,
            Color = global.ColorMode,
            Items = items,
            Result = result,
        };
        var docsOk = new List<int>();
        var plans = new Dictionary<int, DocPlan>();
        try
        {
            // Phase one opens and plans every document. A document that fails is marked failed at
            // once and left out of docsOk and plans, while the others continue.
            for (int i = 0; i < items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var ir = result.Items[i];
                ir.Status = ItemStatus.Processing;
                ItemStarted?.Invoke(i);
                Progress?.Invoke(i + 1, items.Count, items[i].Name);
                try
                {
                    var s = items[i].Effective(global);
                    // Sources opened here stay open until the finally block disposes all of them.
                    var src = FormatRegistry.Open(items[i].Path, items[i].Overrides?.Password, ct);
                    job.Sources[i] = src;
                    job.Effective[i] = s;
                    ir.SourcePages = src.PageCount;
                    plans[i] = SheetPlanner.PlanDocument(new PlanInput { Doc = i, PageCount = src.PageCount, Settings = s }, global);
                    docsOk.Add(i);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    ir.Status = ItemStatus.Failed;
                    ir.Error = Friendly(ex);
                    ItemFinished?.Invoke(ir);
                }
            }
            // Phase two lays out sheets in pass order. Each copy repeats the document's sheets,
            // because one job has one driver copy count; e.g. DriverCopies 2 with 3 sheets adds 6
            // sheets per pass.
            foreach (var (rep, d) in SheetPlanner.Order(items.Count, global))
            {
                if (plans.TryGetValue(d, out var plan))
                {
                    for (int k = 0; k < plan.DriverCopies; k++)
                    {
                        job.Sheets.AddRange(plan.Sheets);
                    }
                }
            }
            // The report is drawn last in the same job from the Result as it stands then, when the
            // opened documents are still Processing; Draw shows those as success.
            if (global.ReportPage)
            {
                job.Sheets.Add(new Sheet { Kind = SheetKind.Report });
            }
            var psw = System.Diagnostics.Stopwatch.StartNew();
            // If every document failed, only the report would be left, so nothing prints.
            if (job.Sheets.Any(s => s.Kind != SheetKind.Report))
            {
                job.Execute(ct);
            }
            // Success is set only after the whole job has printed, because one job can't show
            // success for a single document.
            foreach (var d in docsOk)
            {
                var ir = result.Items[d];
                ir.Status = ItemStatus.Succeeded;
                // Sides of one pass times ListRepeat, with zero or less counted as 1; e.g. 4 sides
                // with ListRepeat 3 gives 12.
                ir.PrintedSides = plans[d].Sides * Math.Max(1, global.ListRepeat);
                // Print time is split evenly, e.g. 9 s over 3 documents gives 3 s each; time spent
                // opening in phase one is not included.
                ir.Elapsed = psw.Elapsed / Math.Max(1, docsOk.Count);
                if (job.OutputFile != null)
                {
                    ir.Outputs.Add(job.OutputFile);
                }
                ItemFinished?.Invoke(ir);
            }
            // Recorded only when some document was printed; with none, Execute never ran.
            if (job.OutputFile != null && docsOk.Count > 0)
            {
                result.Outputs.Add(job.OutputFile);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            foreach (var d in docsOk)
            {
                var ir = result.Items[d];
                ir.Status = ItemStatus.Failed;
                ir.Error = L.T("打印作业失败：") + Friendly(ex);
                ItemFinished?.Invoke(ir);
            }
        }
        finally
        {
            // Disposes every opened source on success, failure and cancellation alike.
            foreach (var s in job.Sources.Values)
            {
                s.Dispose();
            }
        }
    }

    /// <summary>
    /// Turns exceptions into messages for the user: PrintException and FormatException pass their
    /// message through, known system failures get localised text or a prefix, and anything else
    /// uses its own message. Arms are tested in order, so a derived type must stay above its base
    /// type.
    /// </summary>
    internal static string Friendly(Exception ex)
        => ex switch
        {
            PrintException p => p.Message,
            FormatException f => f.Message,
            InvalidPrinterException => L.T("打印机无效或不可用"),
            UnauthorizedAccessException => L.T("没有访问该文件的权限"),
            IOException io => L.T("文件读写失败：") + io.Message,
            System.ComponentModel.Win32Exception we => L.T("打印机错误：") + we.Message,
            _ => ex.Message,
        };

    /// <summary>
    /// Builds the output path from the expanded, sanitised template, uses output when that is
    /// empty, adds a pass suffix when Rep is above 1, then adds the printer's extension. A clash
    /// with an existing file or an earlier reservation adds a counter: name+ext taken gives "name
    /// (2)"+ext, then "name (3)"+ext.
    /// </summary>
    string OutputPath(PrintSettings global, string printer, MacroContext mc)
    {
        var name = Macros.SafeFileName(Macros.Expand(global.OutputNameTemplate, mc));
        if (name.Length == 0)
        {
            name = "output";
        }
        if (mc.Rep > 1)
        {
            name += L.F("_第{0}遍", mc.Rep);
        }
        var ext = PrinterCatalog.OutputExtension(printer);
        var path = Path.Combine(global.OutputFolder, name + ext);
        int n = 2;
        while (File.Exists(path) || _reserved.Contains(path))
        {
            path = Path.Combine(global.OutputFolder, $"{name} ({n}){ext}");
            n++;
        }
        _reserved.Add(path);
        return path;
    }

    // ------------------------------------------------------------------ Job ---

    sealed class Job
    {
        readonly PrintRunner _owner;
        readonly string _printer;
        readonly PrintSettings _global;
        public string Name { get; }
        public string? OutputFile { get; }
        public List<Sheet> Sheets { get; } = new();
        /// <summary>
        /// Open sources keyed by document index; Job reads them but its callers dispose them.
        /// </summary>
        public Dictionary<int, IPageSource> Sources { get; } = new();
        /// <summary>
        /// Effective settings per document; SettingsOf falls back to global for any sheet whose
        /// document has no entry.
        /// </summary>
        public Dictionary<int, PrintSettings> Effective { get; } = new();
        /// <summary>
        /// Copies handed to the driver; only values above 1 change the printer settings.
        /// </summary>
        public int DriverCopies { get; init; } = 1;
        public bool Collate { get; init; }
        public DuplexMode Duplex { get; init; }
        public ColorMode Color { get; init; }
        public IReadOnlyList<DocumentItem> Items { get; init; } = Array.Empty<DocumentItem>();
        public RunResult? Result { get; init; }

        public Job(PrintRunner owner, string printer, PrintSettings global, string name, string? outputFile)
        {
            _owner = owner;
            _printer = printer;
            _global = global;
            Name = name;
            OutputFile = outputFile;
        }

        /// <summary>
        /// Negative indexes and documents without an entry use the global settings.
        /// </summary>
        PrintSettings SettingsOf(int doc)
            => doc >= 0 && Effective.TryGetValue(doc, out var s) ? s : _global;

        public void Execute(CancellationToken ct)
        {
            // An empty job starts no print job, so in file mode no file is written.
            if (Sheets.Count == 0)
            {
                return;
            }

            using var doc = new PrintDocument();
            // The printer name is set before IsValid is checked, because validity refers to the
            // named printer.
            doc.PrinterSettings.PrinterName = _printer;
            if (!doc.PrinterSettings.IsValid)
            {
                throw new PrintException(L.T("打印机无效：") + _printer);
            }
            // Long job names are cut to 120 characters.
            doc.DocumentName = Name.Length > 120 ? Name[..120] : Name;
            doc.PrintController = new StandardPrintController();   // 不弹打印进度对话框
            // 原点不随页边距移动；硬件边距在绘制时自行换算。
            doc.OriginAtMargins = false;
            if (OutputFile != null)
            {
                // PrintToFile with PrintFileName sends the driver's output to that file instead of
                // the device.
                doc.PrinterSettings.PrintToFile = true;
                doc.PrinterSettings.PrintFileName = OutputFile;
            }
            if (DriverCopies > 1)
            {
                // Clamped to the driver's maximum and cast to short, the type of
                // PrinterSettings.Copies.
                doc.PrinterSettings.Copies = (short)Math.Min(DriverCopies, doc.PrinterSettings.MaximumCopies);
                doc.PrinterSettings.Collate = Collate;
            }
            // Duplex is set only when the printer reports it can duplex; otherwise the driver
            // default stays. LongEdge maps to Vertical and ShortEdge to Horizontal in
            // System.Drawing's naming.
            if (Duplex != DuplexMode.AsPrinter && doc.PrinterSettings.CanDuplex)
            {
                doc.PrinterSettings.Duplex = Duplex switch
                {
                    DuplexMode.LongEdge => Drawing.Printing.Duplex.Vertical,
                    DuplexMode.ShortEdge => Drawing.Printing.Duplex.Horizontal,
                    _ => Drawing.Printing.Duplex.Simplex,
                };
            }

            // The paper and tray lists are read once per job and reused by Configure for every
            // sheet.
            var papers = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
            var sources = doc.PrinterSettings.PaperSources.Cast<PaperSource>().ToList();
            // idx is the sheet being printed, shared by both handlers: QueryPageSettings reads it
            // before each page and PrintPage advances it after drawing, which keeps page setup and
            // drawing in step.
            int idx = 0;
            Exception? drawError = null;
            doc.QueryPageSettings += (_, e) =>
            {
                // Guards against a query arriving after the last sheet.
                if (idx < Sheets.Count)
                {
                    Configure(e.PageSettings!, Sheets[idx], papers, sources);
                }
            };
            doc.PrintPage += (_, e) =>
            {
                // Cancelling here stops the spooled job; the token check after Print then throws.
                if (ct.IsCancellationRequested)
                {
                    e.Cancel = true;
                    e.HasMorePages = false;
                    return;
                }
                try
                {
                    var g = e.Graphics!;
                    // Display units on a printer are hundredths of an inch, the same units as
                    // PageBounds and HardMargin.
                    g.PageUnit = GraphicsUnit.Display;
                    var ps = e.PageSettings!;
                    // 平移 −HardMargin 后以纸张左上角为原点；版面区域为纸张扣除硬件边距。
                    g.TranslateTransform(-ps.HardMarginX, -ps.HardMarginY);
                    var full = new RectangleF(0, 0, e.PageBounds.Width, e.PageBounds.Height);
                    // The +1 floors keep the area at least one unit wide and high even when
                    // margins exceed the page; e.g. width 850 with hard margin 25 gives a drawable
                    // span from 25 to 825.
                    var area = RectangleF.FromLTRB(ps.HardMarginX, ps.HardMarginY,
                        Math.Max(ps.HardMarginX + 1, full.Width - ps.HardMarginX),
                        Math.Max(ps.HardMarginY + 1, full.Height - ps.HardMarginY));
                    Draw(g, Sheets[idx], area);
                }
                catch (Exception ex)
                {
                    // Draw errors stop the job and are kept for rethrowing after Print returns, so
                    // the caller gets the original exception.
                    drawError = ex;
                    e.Cancel = true;
                    e.HasMorePages = false;
                    return;
                }
                // Moves to the next sheet and asks for another page while any remain.
                e.HasMorePages = ++idx < Sheets.Count;
            };
            doc.Print();
            if (drawError != null)
            {
                // A draw failure is reported ahead of cancellation.
                throw drawError;
            }
            ct.ThrowIfCancellationRequested();
        }

        void Configure(PageSettings ps, Sheet sheet, List<PaperSize> papers, List<PaperSource> sources)
        {
            // Orientation comes from the sheet's first page, then an explicit Portrait or
            // Landscape setting overrides it.
            var s = SettingsOf(sheet.Doc);
            // 自动方向：每张纸按其首个页面的横竖确定。
            bool wantLandscape = false;
            PaperSize? want = null;
            if (sheet.Kind == SheetKind.Content && Sources.TryGetValue(sheet.Doc, out var src))
            {
                var pageSize = src.GetPageSize(sheet.Pages[0].Page);
                // A 1% tolerance keeps near-square pages portrait: 600x595 stays portrait (600 is
                // not above 600.95), while 612x595 is landscape.
                bool pageLand = pageSize.Width > pageSize.Height * 1.01f;
                if (sheet.PagesPerSheet <= 1)
                {
                    wantLandscape = pageLand;
                }
                else
                {
                    // E.g. a landscape grid holding landscape pages gives true ^ true = false, a
                    // portrait sheet.
                    wantLandscape = SheetPlanner.Grid(sheet.PagesPerSheet).Landscape ^ pageLand;   // 多合一：网格的横竖与页面横竖异或
                }
                if (s.Orientation == OrientationMode.Portrait)
                {
                    wantLandscape = false;
                }
                else if (s.Orientation == OrientationMode.Landscape)
                {
                    wantLandscape = true;
                }
                // Paper is matched only for one page per sheet; *100/72 turns points into
                // hundredths of an inch, so 595x842 becomes about 826x1169.
                if (s.PaperSize == PaperSizeKind.AsDocument && sheet.PagesPerSheet <= 1)
                {
                    want = MatchPaper(papers, pageSize.Width * 100f / 72f, pageSize.Height * 100f / 72f);
                }
            }
            // A fixed size wins over any auto match; if the printer lacks that kind, want becomes
            // null and the current paper stays.
            if (s.PaperSize != PaperSizeKind.AsDocument)
            {
                var kind = s.PaperSize switch
                {
                    PaperSizeKind.A3 => Drawing.Printing.PaperKind.A3,
                    PaperSizeKind.A5 => Drawing.Printing.PaperKind.A5,
                    PaperSizeKind.B5 => Drawing.Printing.PaperKind.B5,
                    PaperSizeKind.Letter => Drawing.Printing.PaperKind.Letter,
                    PaperSizeKind.Legal => Drawing.Printing.PaperKind.Legal,
                    _ => Drawing.Printing.PaperKind.A4,
                };
                want = papers.FirstOrDefault(p => p.Kind == kind);
            }
            if (want != null)
            {
                ps.PaperSize = want;
            }
            // Orientation is always set, so cover and report sheets print portrait.
            ps.Landscape = wantLandscape;
            // Other colour modes leave the driver's colour setting as it is.
            if (s.ColorMode == ColorMode.Grayscale)
            {
                ps.Color = false;
            }
            else if (s.ColorMode == ColorMode.Color)
            {
                ps.Color = true;
            }
            // @auto picks the first automatic-feed or form-source tray, and a named tray must
            // match SourceName exactly; with no match, or an empty value, the default tray stays.
            if (s.PaperSource == PaperSources.Auto)
            {
                var auto = sources.FirstOrDefault(x => x.Kind is Drawing.Printing.PaperSourceKind.AutomaticFeed or Drawing.Printing.PaperSourceKind.FormSource);
                if (auto != null)
                {
                    ps.PaperSource = auto;
                }
            }
            else if (!string.IsNullOrEmpty(s.PaperSource))
            {
                var named = sources.FirstOrDefault(x => x.SourceName == s.PaperSource);
                if (named != null)
                {
                    ps.PaperSource = named;
                }
            }
        }

        /// <summary>
        /// Finds the listed non-custom paper closest to w×h in either orientation by adding the
        /// relative errors of the short and long sides, accepting only totals under 6%; e.g.
        /// 826x1169 against 827x1169 gives about 0.001.
        /// </summary>
        static PaperSize? MatchPaper(List<PaperSize> papers, float w, float h)
        {
            float lo = Math.Min(w, h), hi = Math.Max(w, h);
            return papers.Where(p => p.Kind != Drawing.Printing.PaperKind.Custom)
                .Select(p => new { p, err = Math.Abs(Math.Min(p.Width, p.Height) - lo) / lo + Math.Abs(Math.Max(p.Width, p.Height) - hi) / hi })
                .Where(x => x.err < 0.06)
                .OrderBy(x => x.err)
                .Select(x => x.p)
                .FirstOrDefault();
        }

        void Draw(Graphics g, Sheet sheet, RectangleF area)
        {
            switch (sheet.Kind)
            {
                case SheetKind.Content:
                    // Each placed page gets its own macro context from MacroContextOf.
                    Compositor.DrawContentSheet(g, area, sheet, d => Sources[d], SettingsOf(sheet.Doc),
                        p => MacroContextOf(p.Doc, p.Page));
                    break;
                case SheetKind.Cover:
                    // The cover shows the document's type name and page count, using 0 when its
                    // source isn't open.
                    var it = Items[sheet.Doc];
                    Compositor.DrawCover(g, area, _global.CoverTemplate, MacroContextOf(sheet.Doc, 0),
                        FormatRegistry.Get(it.Path)?.TypeName ?? "", Sources.TryGetValue(sheet.Doc, out var coverSource) ? coverSource.PageCount : 0);
                    break;
                case SheetKind.Report:
                    // Lists every result that has left Pending; Processing counts as success
                    // because in single-job mode the report is drawn before statuses are final.
                    var lines = (Result?.Items ?? new List<ItemResult>())
                        .Where(r => r.Status != ItemStatus.Pending)
                        .Select(r => new Compositor.ReportLine(r.Name, r.TypeName,
                            r.Status is ItemStatus.Succeeded or ItemStatus.Processing ? L.T("成功") : r.StatusText, r.PrintedSides))
                        .ToList();
                    Compositor.DrawReport(g, area, _printer, Result?.Started ?? DateTime.Now, lines);
                    break;
            }
            // The trial mark is drawn on every kind of sheet.
            if (LicenseManager.IsTrial)
            {
                TrialMark.Draw(g, area);
            }
        }

        /// <summary>
        /// Index and Page are 1-based; a doc index outside the list gives empty names.
        /// </summary>
        MacroContext MacroContextOf(int doc, int page)
        {
            var it = doc >= 0 && doc < Items.Count ? Items[doc] : null;
            return new MacroContext
            {
                FilePath = it?.Path ?? "",
                DisplayName = it?.Name ?? "",
                Index = doc + 1,
                Page = page + 1,
                Pages = Sources.TryGetValue(doc, out var s) ? s.PageCount : 0,
            };
        }
    }
}
