/*
 * Short aliases that forward straight to Loc.T and Loc.F, so lookups and formatting behave
 * identically.
 */
namespace BatchPrint.Core.Localization;

/// <summary>
/// <see cref="Loc"/> 的简写。
/// </summary>
public static class L
{
    public static string T(string key) => Loc.T(key);
    public static string F(string key, params object[] args) => Loc.F(key, args);
}
