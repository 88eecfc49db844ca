// Helpers shared by the tests: running bpcli's Program in-process, sample documents, and reading
// what the PDF queue of the printer stand-in (stubs/printer/setup.sh) produced.
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatchPrint.Tests;

/// <summary>
/// Cli swaps the process-wide Console writers, and the queue helpers compare one shared output
/// folder. For both reasons the assembly attribute above runs all tests one at a time.
/// </summary>
static class TestKit
{
    public const string PdfQueue = "BatchPrint-PDF", FileQueue = "BatchPrint-File", DeviceQueue = "BatchPrint-Device";

    /// <summary>
    /// Runs before any test code in the assembly. The variable is set for the whole process, so
    /// both in-process runs and child bpcli processes see the guard.
    /// </summary>
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("BATCHPRINT_TEST_PRINTER_GUARD", "1");

    /// <summary>Runs bpcli's entry point with the console captured.</summary>
    public static (int Code, string Out, string Err) Cli(params string[] args)
    {
        // The current writers are saved so that the finally block can put them back even if Run
        // throws.
        var (o, e) = (Console.Out, Console.Error);
        var (so, se) = (new StringWriter(), new StringWriter());
        Console.SetOut(so);
        Console.SetError(se);
        // The tuple is built left to right, so Run finishes before the captured text is read.
        try { return (Program.Run(args), so.ToString(), se.ToString()); }
        finally { Console.SetOut(o); Console.SetError(e); BatchPrint.Core.Localization.Loc.Set("zh-CN"); }
    }

    /// <summary>
    /// Throws JsonException when the output is not JSON, which fails the test.
    /// </summary>
    public static JsonElement Json(string s) => JsonDocument.Parse(s).RootElement;

    public static string NewDir()
    {
        // Eight hex digits of a GUID keep the folders of separate tests apart.
        string d = Path.Combine(Path.GetTempPath(), "bptest-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A PDF with one page per label; each page shows its label and a square.</summary>
    public static string Pdf(string path, params string[] labels)
    {
        // Objects are numbered as follows: 1 is the catalog, 2 the page tree, 3+2i page i and 4+2i
        // its content. For two labels that gives pages 3 and 5, contents 4 and 6, and the font 7.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", labels.Select((_, i) => $"{3 + 2 * i} 0 R"))}] /Count {labels.Length} >>" };
        int font = 3 + 2 * labels.Length;
        for (int i = 0; i < labels.Length; i++)
        {
            // An empty label gives an empty stream and a blank page. Any other label draws its
            // text at 48 pt and a blue 80 pt square near the bottom left.
            string s = labels[i].Length == 0 ? "" : $"BT /F1 48 Tf 100 600 Td ({labels[i]}) Tj ET 0 0 1 rg 60 60 80 80 re f";
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents {4 + 2 * i} 0 R /Resources << /Font << /F1 {font} 0 R >> >> >>");
            // /Length counts characters, which match bytes only because the content is ASCII.
            objs.Add($"<< /Length {s.Length} >>\nstream\n{s}\nendstream");
        }
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var sb = new StringBuilder("%PDF-1.4\n");
        var offs = new List<int>();
        // Each offset is taken before its object is appended. StringBuilder positions are byte
        // offsets only while every character is ASCII.
        for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int x = sb.Length;
        // Entry 0 is the head of the free list, so the table has one row more than there are
        // objects.
        sb.Append($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offs) sb.Append($"{o:D10} 00000 n \n");
        // startxref points to the position saved just before the xref table.
        sb.Append($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{x}\n%%EOF\n");
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return path;
    }

    public static string Png(string path, int w = 120, int h = 160)
    {
        using var b = new Bitmap(w, h);
        // Fills the image with one colour, 120×160 unless other sizes are given.
        using (var g = Graphics.FromImage(b)) g.Clear(Color.SeaGreen);
        b.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    /// <summary>An XPS document: each page (96 dpi units) has a blue square at (96,96)-(396,296) and a line of text.</summary>
    public static string Xps(string path, params (int W, int H)[] pages)
    {
        using var z = ZipFile.Open(path, ZipArchiveMode.Create);
        // Each part's stream is closed before the next entry is created, because a zip in Create
        // mode allows only one open entry at a time.
        void Part(string name, string xml) { using var w = new StreamWriter(z.CreateEntry(name).Open()); w.Write(xml); }
        const string ns = "http://schemas.microsoft.com/xps/2005/06";
        Part("FixedDocumentSequence.fdseq", $"<FixedDocumentSequence xmlns='{ns}'><DocumentReference Source='Documents/1/FixedDocument.fdoc'/></FixedDocumentSequence>");
        Part("Documents/1/FixedDocument.fdoc", $"<FixedDocument xmlns='{ns}'>{string.Concat(pages.Select((_, i) => $"<PageContent Source='Pages/{i + 1}.fpage'/>"))}</FixedDocument>");
        for (int i = 0; i < pages.Length; i++)
            Part($"Documents/1/Pages/{i + 1}.fpage", $"<FixedPage xmlns='{ns}' Width='{pages[i].W}' Height='{pages[i].H}'>"
                + "<Path Data='M 96,96 L 396,96 L 396,296 L 96,296 Z' Fill='#FF0000FF'/>"
                + "<Canvas RenderTransform='1,0,0,1,0,400'><Glyphs UnicodeString='Hello' OriginX='96' OriginY='100' FontRenderingEmSize='48' Fill='#000000'/></Canvas></FixedPage>");
        return path;
    }

    /// <summary>A folder with a 2-page and a 1-page PDF, an image, a text file, a zip of a 3-page PDF and a 2-page XPS.</summary>
    public static string MixedFolder()
    {
        string d = NewDir();
        Pdf(Path.Combine(d, "a.pdf"), "A1", "A2");
        Pdf(Path.Combine(d, "b.pdf"), "B1");
        Png(Path.Combine(d, "c.png"));
        File.WriteAllText(Path.Combine(d, "d.txt"), "line\n");
        // The inner PDF is built in another folder, so the mixed folder holds only the zip.
        string inner = Pdf(Path.Combine(NewDir(), "inner.pdf"), "Z1", "Z2", "Z3");
        using (var z = ZipFile.Open(Path.Combine(d, "e.zip"), ZipArchiveMode.Create)) z.CreateEntryFromFile(inner, "inner.pdf");
        // 816×1056 units is 8.5×11 inches at 96 per inch. The second page is the same size turned
        // sideways.
        Xps(Path.Combine(d, "f.xps"), (816, 1056), (1056, 816));
        return d;
    }

    /// <summary>
    /// The PDF queue's output is read from this folder.
    /// </summary>
    static string PdfDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    /// <summary>The PDFs there once the queue is idle, so jobs of an earlier test are not counted later.</summary>
    public static HashSet<string> PdfsNow()
    {
        var sw = Stopwatch.StartNew();
        while (Run("lpstat", "-o").Length > 0 && sw.Elapsed < TimeSpan.FromSeconds(90)) Thread.Sleep(300);
        // If the folder does not exist yet, the result is an empty set.
        return Directory.Exists(PdfDir) ? Directory.GetFiles(PdfDir, "*.pdf").ToHashSet() : [];
    }

    /// <summary>Waits for the queue to finish and returns the new PDFs in job order.</summary>
    public static List<string> NewPdfs(HashSet<string> before, int expected)
    {
        var sw = Stopwatch.StartNew();
        List<string> now;
        do
        {
            // Sleeping first gives jobs submitted just before the call time to appear.
            Thread.Sleep(300);
            now = (Directory.Exists(PdfDir) ? Directory.GetFiles(PdfDir, "*.pdf") : []).Except(before).ToList();
        } while ((now.Count < expected || Run("lpstat", "-o").Length > 0) && sw.Elapsed < TimeSpan.FromSeconds(90));
        // File names are expected to start with "job_<n>-". Sorting on the parsed number puts
        // job_10 after job_9, and int.Parse throws on any other name.
        return now.OrderBy(f => int.Parse(Path.GetFileName(f).Split('-')[0]["job_".Length..])).ToList();
    }

    /// <summary>
    /// Reads the "Pages:" line of pdfinfo's output.
    /// </summary>
    public static int PageCount(string pdf) =>
        int.Parse(Run("pdfinfo", pdf).Split('\n').First(l => l.StartsWith("Pages:"))["Pages:".Length..].Trim());

    /// <summary>Share of grey (not white, not coloured) pixels of one page rendered at 20 dpi.</summary>
    public static double GreyShare(string pdf, int page)
    {
        string png = Path.Combine(NewDir(), "p");
        // -singlefile makes pdftoppm write png + ".png" without a page-number suffix.
        Run("pdftoppm", "-r", "20", "-png", "-f", page.ToString(), "-l", page.ToString(), "-singlefile", pdf, png);
        using var b = new Bitmap(png + ".png");
        int grey = 0;
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
            {
                var c = b.GetPixel(x, y);
                // A pixel counts as grey when it is not near white and its channels differ by less
                // than 12. For example, (200,205,198) is grey, while blue (0,0,255) is not.
                if (c.R < 240 && Math.Abs(c.R - c.G) < 12 && Math.Abs(c.G - c.B) < 12) grey++;
            }
        return (double)grey / (b.Width * b.Height);
    }

    public static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Output is read to the end before waiting, so a full pipe cannot block the child process.
        // Only stdout is returned.
        string o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }
}
