// The registry and shlwapi stand-ins as the printer checks and folder order use them.
using BatchPrint.Core.Lists;
using BatchPrint.Core.Printing;
using Xunit;
using static BatchPrint.Tests.TestKit;

namespace BatchPrint.Tests;

public class PrinterStandInTests
{
    [Fact]
    public void A_folder_prints_in_natural_order()
    {
        string d = NewDir();
        // The files are created in the order 10, 2, 1, so neither creation order nor ordinal
        // string order gives 1, 2, 10.
        foreach (var n in new[] { "10", "2", "1" }) Pdf(Path.Combine(d, n + ".pdf"), n);
        var before = PdfsNow();
        var (code, output, _) = Cli(d, "--printer", PdfQueue);
        Assert.Equal(0, code);
        // The summary's "items" follow the print order.
        Assert.Equal(["1.pdf", "2.pdf", "10.pdf"], Json(output).GetProperty("items").EnumerateArray().Select(i => i.GetProperty("Name").GetString()));
        Assert.Equal(3, NewPdfs(before, 3).Count);
    }

    [Fact]
    public void The_test_guard_refuses_an_unrecorded_queue_and_accepts_the_PDF_queue()
    {
        string pdf = Pdf(Path.Combine(NewDir(), "x.pdf"), "X");
        // The guard that TestKit.Init switches on refuses this queue with exit code 2.
        Assert.Equal(2, Cli(pdf, "--printer", DeviceQueue).Code);
        // Validate returns null for a usable queue and a message otherwise.
        Assert.Null(PrinterCatalog.Validate(PdfQueue));
        Assert.NotNull(PrinterCatalog.Validate("No such printer"));
        // The PDF queue is virtual, but it is not a file-output queue.
        Assert.True(PrinterCatalog.IsVirtual(PdfQueue));
        Assert.False(PrinterCatalog.IsFileOutput(PdfQueue));
    }

    [Fact]
    public void A_file_output_queue_writes_one_named_file_per_document()
    {
        string d = NewDir(), outDir = Path.Combine(d, "out");
        string a = Pdf(Path.Combine(d, "a.pdf"), "A"), b = Pdf(Path.Combine(d, "b.pdf"), "B");
        Directory.CreateDirectory(outDir);
        // An existing 001_a.prn must not be overwritten, so the new file gets a " (2)" suffix.
        // Names are a three-digit position plus the source's base name.
        File.WriteAllText(Path.Combine(outDir, "001_a.prn"), "older");
        var (code, output, _) = Cli(a, b, "--printer", FileQueue, "--output-dir", outDir);
        Assert.Equal(0, code);
        Assert.Equal(["001_a (2).prn", "002_b.prn"], Json(output).GetProperty("outputs").EnumerateArray().Select(o => Path.GetFileName(o.GetString())));
        // The file-output queue writes PostScript.
        Assert.StartsWith("%!PS", File.ReadAllText(Path.Combine(outDir, "002_b.prn")));
    }

    [Fact]
    public void Natural_comparison_orders_digit_runs_by_value_and_ignores_case()
    {
        var names = new List<string> { "b10.pdf", "B2.pdf", "a.pdf", "b02x.pdf", "b2.pdf" };
        names.Sort(NaturalComparer.Instance);
        Assert.Equal("a.pdf", names[0]);
        Assert.Equal("b10.pdf", names[^1]);
        // Case is ignored, so these two names compare as equal.
        Assert.Equal(0, NaturalComparer.Instance.Compare("B2.pdf", "b2.pdf"));
        // Both digit runs have the value 2, yet b2 must still sort before b02x.
        Assert.True(NaturalComparer.Instance.Compare("b2.pdf", "b02x.pdf") < 0);
        // Null sorts before any string.
        Assert.True(NaturalComparer.Instance.Compare(null, "a") < 0);
    }
}
