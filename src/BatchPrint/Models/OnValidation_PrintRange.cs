/*
 * Accepts a print-range entry unless a rejection pattern matches; a failure shows the localized
 * format message.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using BatchPrint.Langs;

namespace BatchPrint.Models;

public class OnValidation_PrintRange : ValidationRule
{
    public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
    {
        if (value is not null && IsValid(value.ToString()!))
            return ValidationResult.ValidResult;
        else
            return new ValidationResult(false, LanguageManager.Instance["MainWin_PrintRangeFormatErrorTitle"]);
    }
    static bool IsValid(string data)
    {
        // Rejects any character other than digits, hyphens and commas, a range followed by another
        // hyphen, repeated commas, and a leading or trailing hyphen: "1-3,5" passes, "1-3-5"
        // fails, and empty text passes.
        List<Regex> regexes =
        [
            new (@"[^\-,\d]"),
            new(@"(?<m>\d+)-(?<n>\d+)-"),
            new(@",{2,}"),
            new("^-"),
            new("-$"),

        ];
        foreach (var r in regexes)
        {
            if (r.IsMatch(data))
                return false;
        }

        return true;
    }
}
