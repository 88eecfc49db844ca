// Print runs through the PDF queue of the printer stand-in, estimates that match them,
// the report CSV and cancellation; plus the page-range and sheet-planning rules they rest on.
using System.Diagnostics;
using System.Globalization;
using BatchPrint.Core.Layout;
using BatchPrint.Core.Model;
using Xunit;
using static BatchPrint.Tests.TestKit;

namespace BatchPrint.Tests;

public class PrintTests
{
    /// <summary>
    /// Makes a 3-page PDF, a 2-page PDF and a 1-page image in a fresh folder.
    /// </summary>
    static (string A, string B, string C) ThreeDocs()
    {
        string d = NewDir();
        return (Pdf(Path.Combine(d, "a.pdf"), "A1", "A2", "A3"), Pdf(Path.Combine(d, "b.pdf"), "B1", "B2"), Png(Path.Combine(d, "c.png")));
    }

    /// <summary>
    /// Takes a snapshot of the queue output, prints to the PDF queue and fails with stderr as the
    /// message unless the exit code is 0. It then returns the page count of each new job in job
    /// order.
    /// </summary>
    static List<int> Print(int jobs, params string[] args)
    {
        var before = PdfsNow();
        var (code, _, err) = Cli([.. args, "--printer", PdfQueue]);
        Assert.True(code == 0, err);
        return NewPdfs(before, jobs).Select(PageCount).ToList();
    }

    static int EstimatedSheets(params string[] args) => Json(Cli([.. args, "--estimate"]).Out).GetProperty("sheets").GetInt32();

    [Fact]
    public void Each_document_is_its_own_job_and_SingleJob_joins_them()
    {
        var (a, b, c) = ThreeDocs();
        // By default each document is its own job. SingleJob=true puts all 3+2+1 = 6 pages into
        // one job.
        Assert.Equal([3, 2, 1], Print(3, a, b, c));
        Assert.Equal([6], Print(1, a, b, c, "--set", "SingleJob=true"));
    }

    [Fact]
    public void Two_up_with_a_cover_and_a_report_prints_the_sheets_the_estimate_gives()
    {
        var (a, b, c) = ThreeDocs();
        string[] args = [a, b, c, "--set", "PagesPerSheet=2", "--set", "CoverPage=true", "--set", "ReportPage=true"];
        var pages = Print(4, args);
        // At two pages per sheet with a cover, the counts are a: ceil(3/2) + 1 = 3, b: 1 + 1 = 2
        // and c: 1 + 1 = 2, followed by a one-page report job.
        Assert.Equal([3, 2, 2, 1], pages);
        Assert.Equal(pages.Sum(), EstimatedSheets(args));
    }

    [Fact]
    public void Report_csv_has_one_row_per_document()
    {
        var (a, b, c) = ThreeDocs();
        string csv = Path.Combine(NewDir(), "r.csv");
        var culture = CultureInfo.CurrentCulture;
        // German culture uses a comma as its decimal separator, so this run checks that the report
        // ignores the current culture. The finally block restores the culture for later tests on
        // this thread.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Print(3, a, b, c, "--report", csv); }
        finally { CultureInfo.CurrentCulture = culture; }
        var lines = File.ReadAllLines(csv);
        // One header line plus one row for each document.
        Assert.Equal(4, lines.Length);
        // The row starts with the document's number and then its quoted name.
        Assert.StartsWith("3,\"c.png\"", lines[3]);
        // A comma decimal separator would split the seconds into two cells.
        Assert.Matches(@",\d+\.\d,""""$", lines[3]);
    }

    [Fact]
    public void After_printing_the_post_action_moves_the_printed_sources()
    {
        var (a, b, _) = ThreeDocs();
        string target = Path.Combine(NewDir(), "done");
        // The target folder does not exist beforehand, so the move has to create it.
        Assert.Equal(0, Cli(a, b, "--printer", PdfQueue, "--set", "PostAction=Move", "--set", "PostFolder=" + target).Code);
        Assert.False(File.Exists(a));
        Assert.True(File.Exists(Path.Combine(target, "a.pdf")) && File.Exists(Path.Combine(target, "b.pdf")));
    }

    [Fact]
    public void Ctrl_C_during_a_run_still_prints_the_summary_with_the_cancelled_count()
    {
        var (a, b, c) = ThreeDocs();
        // bpcli runs in a process of its own so that SIGINT reaches it and not the test host.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Nine documents keep the run going long enough for the signal to land partway through.
        foreach (var s in new[] { Path.Combine(AppContext.BaseDirectory, "bpcli.dll"), a, b, c, a, b, c, a, b, c, "--printer", PdfQueue })
            psi.ArgumentList.Add(s);
        using var p = Process.Start(psi)!;
        // Waits for the first document to start, then sends Ctrl+C (SIGINT).
        Assert.StartsWith("[1/9]", p.StandardError.ReadLine());
        // kill -INT requires a Unix-like host.
        Run("kill", "-INT", p.Id.ToString());
        // Standard output is read to the end before waiting, so a full pipe cannot block the child
        // process.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        var summary = Json(output);
        Assert.Equal(1, p.ExitCode);
        Assert.True(summary.GetProperty("cancelled").GetInt32() > 0);
        // Every document has to be either printed or counted as cancelled, and none may fail.
        Assert.Equal(9, summary.GetProperty("succeeded").GetInt32() + summary.GetProperty("cancelled").GetInt32());
    }

    [Fact]
    public void Page_ranges_accept_numbers_last_and_ranges_both_ways()
    {
        // The result is zero-based page indexes, and "last" stands for the page count: 1-3 gives
        // 0,1,2, 5 gives 4 and last gives 9.
        Assert.Equal([0, 1, 2, 4, 9], PageRangeParser.Parse("1-3,5,last", 10));
        // Spaces are ignored, and a descending range yields its pages in reverse order.
        Assert.Equal([4, 3, 2], PageRangeParser.Parse(" 5 - 3 ", 10));
        // Pages past the end are dropped. 7-9 selects nothing in a 2-page document.
        Assert.Equal([1], PageRangeParser.Parse("2,7-9", 2));
        // An empty range means all pages.
        Assert.Equal([0, 1], PageRangeParser.Parse("", 2));
        // Validate has no page count, yet accepts "last" as the end of a range. It returns null
        // when the text is valid and a message otherwise.
        Assert.Null(PageRangeParser.Validate("2-last"));
        // Rejected: page zero, a three-part range, text that is not a number, an empty item and a
        // range with no start.
        foreach (var bad in new[] { "0", "1-2-3", "x", "1,,2", "-3" })
            Assert.NotNull(PageRangeParser.Validate(bad));
    }

    [Fact]
    public void Two_sided_plans_start_each_copy_on_a_new_sheet_and_count_copies()
    {
        // Two-sided, 2 copies, 2 up, collated by page. The second argument, with CoverPage set, is
        // passed apart from the document's own settings.
        var s = new PrintSettings { Duplex = DuplexMode.LongEdge, Copies = 2, PagesPerSheet = 2, Collation = Collation.ByPage };
        var plan = SheetPlanner.PlanDocument(new PlanInput { Doc = 0, PageCount = 5, Settings = s }, new PrintSettings { CoverPage = true });
        // The cover's back is left blank so that content starts on a fresh sheet. Five pages at 2
        // up fill three content entries, and a blank pads the odd count so each copy ends on a
        // full sheet.
        Assert.Equal([SheetKind.Cover, SheetKind.Blank, SheetKind.Content, SheetKind.Content, SheetKind.Content, SheetKind.Blank],
            plan.Sheets.Select(x => x.Kind));
        // The last content entry holds only page index 4.
        Assert.Equal([4], plan.Sheets[4].Pages.Select(p => p.Page));
        // Sheets lists a single pass, while Sides is expected to count both copies.
        Assert.Equal(8, plan.Sides);
        Assert.False(plan.DriverCollate);
        // Range "5" selects nothing in a 2-page document, and that is an error.
        Assert.Throws<BatchPrint.Core.PrintException>(() =>
            SheetPlanner.PlanDocument(new PlanInput { PageCount = 2, Settings = new PrintSettings { PageRange = "5" } }, s));
    }

    [Fact]
    public void Order_repeats_the_list_and_reverses_it()
    {
        // The first item counts the repeat and the second is the document index, which Reverse
        // runs backwards within each pass.
        Assert.Equal([(0, 2), (0, 1), (0, 0), (1, 2), (1, 1), (1, 0)],
            SheetPlanner.Order(3, new PrintSettings { ListRepeat = 2, Reverse = true }));
    }
}
