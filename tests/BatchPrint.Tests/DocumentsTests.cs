// Documents in (formats, folders, archives), lists, settings files and languages.
using System.Text.Json;
using Xunit;
using static BatchPrint.Tests.TestKit;

namespace BatchPrint.Tests;

public class DocumentsTests
{
    /// <summary>
    /// Converts the JSON that the CLI prints into (Name, SourcePages) pairs, in the order of the
    /// "rows" array, so that a whole estimate can be compared against one list literal. GetProperty
    /// throws if a row lacks either property.
    /// </summary>
    static List<(string Name, int Pages)> Rows(string json) =>
        Json(json).GetProperty("rows").EnumerateArray()
            .Select(r => (r.GetProperty("Name").GetString()!, r.GetProperty("SourcePages").GetInt32())).ToList();

    [Fact]
    public void Estimate_of_a_folder_lists_every_document_with_its_page_count()
    {
        var (code, output, _) = Cli(MixedFolder(), "--estimate");
        Assert.Equal(0, code);
        // An archive shows up as one row per entry, named "archive › entry", and carries the
        // entry's own page count. The rows come out sorted by name.
        Assert.Equal([("a.pdf", 2), ("b.pdf", 1), ("c.png", 1), ("d.txt", 1), ("e.zip › inner.pdf", 3), ("f.xps", 2)], Rows(output));
        // With default settings each page takes one sheet, so the total is 2+1+1+1+3+2 = 10.
        Assert.Equal(10, Json(output).GetProperty("sheets").GetInt32());
    }

    [Fact]
    public void Each_list_format_gives_the_same_items()
    {
        string d = MixedFolder();
        // The names are relative and the working directory is not changed, so they have to resolve
        // against the list's own folder. The blank line must be skipped and the quotes around
        // c.png must be stripped.
        File.WriteAllText(Path.Combine(d, "l.txt"), "a.pdf\n\n\"c.png\"\ne.zip\n");
        // Only the first column is taken as the path. The header row has to be skipped, and the
        // quoted note "y, z" must stay a single cell.
        File.WriteAllText(Path.Combine(d, "l.csv"), "path,note\n\"a.pdf\",x\nc.png\ne.zip,\"y, z\"\n");
        File.WriteAllText(Path.Combine(d, "l.bplist"), """{ "Version": 2, "Items": [ { "Path": "a.pdf" }, { "Path": "c.png" }, { "Path": "e.zip" } ] }""");
        // Every format yields three items, and the zip is expanded into its inner PDF.
        var expected = new List<(string, int)> { ("a.pdf", 2), ("c.png", 1), ("e.zip › inner.pdf", 3) };
        foreach (var list in new[] { "l.txt", "l.csv", "l.bplist" })
            Assert.Equal(expected, Rows(Cli("--list", Path.Combine(d, list), "--estimate").Out));
    }

    [Fact]
    public void A_list_reports_missing_files_and_a_damaged_list_is_an_argument_error()
    {
        string d = MixedFolder();
        File.WriteAllText(Path.Combine(d, "l.txt"), "a.pdf\ngone.pdf\n");
        var (code, output, err) = Cli("--list", Path.Combine(d, "l.txt"), "--estimate");
        // A missing entry does not fail the run. The exit code stays 0, only a.pdf gets a row, and
        // the full path of the missing file goes to stderr.
        Assert.Equal(0, code);
        Assert.Single(Rows(output));
        Assert.Contains(Path.Combine(d, "gone.pdf"), err);
        File.WriteAllText(Path.Combine(d, "bad.bplist"), "{ not json");
        // A list that cannot be parsed gives exit code 2, the same code as any other argument
        // error.
        Assert.Equal(2, Cli("--list", Path.Combine(d, "bad.bplist"), "--estimate").Code);
    }

    [Fact]
    public void A_saved_settings_file_changes_the_estimate()
    {
        string d = NewDir();
        string pdf = Pdf(Path.Combine(d, "five.pdf"), "1", "2", "3", "4", "5");
        string settings = Path.Combine(d, "s.bpsettings");
        // The saved file sets 4 pages per sheet and 2 copies. The 5 pages then need ceil(5/4) = 2
        // sheets per copy, which is 4 in all, against 5 sheets with defaults.
        BatchPrint.Core.Lists.SettingsStore.Save(settings, new BatchPrint.Core.Model.PrintSettings { Copies = 2, PagesPerSheet = 4 });
        var plain = Json(Cli(pdf, "--estimate").Out);
        var saved = Json(Cli(pdf, "--estimate", "--settings", settings).Out);
        Assert.Equal(5, plain.GetProperty("sheets").GetInt32());
        Assert.Equal(4, saved.GetProperty("sheets").GetInt32());
        // This is valid JSON but not a settings object, so it is still rejected with exit code 2.
        File.WriteAllText(settings, "[1,2]");
        Assert.Equal(2, Cli(pdf, "--estimate", "--settings", settings).Code);
    }

    [Fact]
    public void Estimate_in_English_reports_a_missing_file_in_English()
    {
        string missing = Path.Combine(NewDir(), "missing.pdf");
        // --lang switches the messages to English. Cli resets the language afterwards, so this
        // choice does not carry into other tests.
        var (code, _, err) = Cli("--lang", "en", "--estimate", missing);
        Assert.Equal(2, code);
        Assert.Contains("File not found: " + missing, err);
        Assert.Contains("Invalid arguments: There are no files to print", err);
    }

    [Fact]
    public void An_XPS_page_has_its_own_size_and_draws_its_shapes_and_text()
    {
        // XPS units are 1/96 inch, and the sizes are reported in points (×72/96). The second page,
        // 1056×816, therefore becomes 792×612, and GetPageSize takes a zero-based index.
        using var src = BatchPrint.Core.Formats.FormatRegistry.Open(Xps(Path.Combine(NewDir(), "x.xps"), (816, 1056), (1056, 816)), null);
        Assert.Equal(2, src.PageCount);
        Assert.Equal(new System.Drawing.SizeF(792, 612), src.GetPageSize(1));
        // At 96 dpi one pixel equals one XPS unit, so (200,200) lies inside the blue square that
        // spans 96..396 by 96..296.
        using var page = src.Render(0, 96);
        Assert.Equal(System.Drawing.Color.Blue.ToArgb(), page.GetPixel(200, 200).ToArgb());
        // The canvas shifts the glyph origin at y 100 down by 400, putting the text baseline at
        // 500. The scan covers x 96..295 and y 450..509, looking for a dark red channel.
        var text = Enumerable.Range(96, 200).SelectMany(x => Enumerable.Range(450, 60).Select(y => page.GetPixel(x, y).R));
        Assert.Contains(text, r => r < 100);
    }

    [Fact]
    public void A_text_file_wraps_long_lines_and_draws_them_at_print_size()
    {
        string txt = Path.Combine(NewDir(), "t.txt");
        // The 100 x's wrap onto two lines, which with the 60 short lines makes 62. With 54 pt
        // margins and 14 pt lines an 842 pt page has room for 52 lines, so two pages are needed.
        File.WriteAllText(txt, new string('x', 100) + "\n" + string.Concat(Enumerable.Repeat("line\n", 60)));
        using var src = BatchPrint.Core.Formats.FormatRegistry.Open(txt, null);
        Assert.Equal(2, src.PageCount);
        using var page = src.Render(0, 144);
        // At 144 dpi a point is 2 pixels: 54 pt margins, 14 pt lines; the first two lines hold the 100 x's.
        bool Ink(int x0, int x1, int y0, int y1) =>
            Enumerable.Range(2 * x0, 2 * (x1 - x0)).Any(x => Enumerable.Range(2 * y0, 2 * (y1 - y0)).Any(y => page.GetPixel(x, y).R < 128));
        // The first line must have ink well to the right. The second line holds the wrapped
        // remainder, so it is checked only near its start.
        Assert.True(Ink(54, 300, 54, 68) && Ink(54, 100, 68, 82));
        // Nothing may be drawn in a 50 pt strip at the left edge or at the top, because both lie
        // inside the 54 pt margin.
        Assert.False(Ink(0, 50, 0, 842) || Ink(0, 595, 0, 50));
    }

    [Fact]
    public void A_file_that_cannot_be_opened_gets_an_error_row_and_exit_code_1()
    {
        string d = NewDir();
        File.WriteAllText(Path.Combine(d, "broken.pdf"), "not a pdf");
        File.WriteAllText(Path.Combine(d, "broken.zip"), "not a zip");
        Pdf(Path.Combine(d, "ok.pdf"), "1");
        // A file that cannot be opened is a per-document failure and gives exit code 1. This is
        // not the argument error that gives 2.
        var (code, output, _) = Cli(d, "--estimate");
        Assert.Equal(1, code);
        var rows = Json(output).GetProperty("rows").EnumerateArray().ToList();
        // The broken files still get rows, kept in name order among the good ones.
        Assert.Equal(["broken.pdf", "broken.zip", "ok.pdf"], rows.Select(r => r.GetProperty("Name").GetString()));
        Assert.All(rows.Take(2), r => Assert.Equal(JsonValueKind.String, r.GetProperty("Error").ValueKind));
        // Only ok.pdf adds to the sheet count.
        Assert.Equal(1, Json(output).GetProperty("sheets").GetInt32());
    }
}
