// Licence commands behind the refusing licence server, and the trial mark on prints.
using Xunit;
using static BatchPrint.Tests.TestKit;

namespace BatchPrint.Tests;

public class LicenseTests
{
    [Fact]
    public void License_reports_the_trial_and_exits_1()
    {
        // With no stored licence the program reports the trial and exits with 1. --lang is
        // honoured even when it follows the command.
        var (code, output, _) = Cli("--license", "--lang", "en");
        Assert.Equal(1, code);
        Assert.StartsWith("Trial version", output);
    }

    [Fact]
    public void Register_request_prints_a_stable_request_code()
    {
        var (code, output, _) = Cli("--register", "request");
        Assert.Equal(0, code);
        // The code is "BP" and digits, then five groups of five uppercase letters or digits. The
        // keyword is matched without regard to case, and repeated runs must give identical output.
        Assert.Matches(@"BP\d+(-[0-9A-Z]{5}){5}\s*$", output);
        Assert.Equal(output, Cli("--register", "REQUEST").Out);
    }

    [Fact]
    public void Register_with_a_key_is_refused_and_nothing_is_kept()
    {
        var (code, _, err) = Cli("--register", "ABCDE-12345", "RESPONSE", "--lang", "en");
        Assert.Equal(2, code);
        Assert.Contains("Activation failed: The licence server refused the key", err);
        // After the refusal the program still reports the trial.
        Assert.Equal(1, Cli("--license").Code);
    }

    [Fact]
    public void Register_without_a_value_exits_2_and_remove_exits_0()
    {
        var (code, _, err) = Cli("--register", "--lang", "en");
        Assert.Equal(2, code);
        Assert.Contains("--register needs a licence key", err);
        // Removing a licence succeeds even when none is stored.
        Assert.Equal(0, Cli("--register", "remove").Code);
    }

    [Fact]
    public void A_printed_blank_page_carries_the_trial_mark()
    {
        // An empty label gives a page with an empty content stream, so any grey found on the print
        // must come from the trial mark.
        string blank = Pdf(Path.Combine(NewDir(), "blank.pdf"), "");
        var before = PdfsNow();
        Assert.Equal(0, Cli(blank, "--printer", PdfQueue).Code);
        string pdf = Assert.Single(NewPdfs(before, 1));
        // More than 2% grey pixels at 20 dpi counts as the mark being present.
        Assert.True(GreyShare(pdf, 1) > 0.02);
    }
}
