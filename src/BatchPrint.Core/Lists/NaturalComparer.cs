/*
 * Orders strings the way Explorer does by calling the Windows shell comparison through P/Invoke.
 * Null inputs compare as empty strings, so null and empty sort as equal.
 */
using System.Runtime.InteropServices;

namespace BatchPrint.Core.Lists;

/// <summary>
/// Explorer 的数字感知排序（StrCmpLogicalW）。"1.pdf &lt; 2.pdf &lt; 10.pdf"，
/// ordinal 会给出 10.pdf &lt; 2.pdf &lt; 3.pdf。
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

    public int Compare(string? x, string? y) => StrCmpLogicalW(x ?? "", y ?? "");
}
