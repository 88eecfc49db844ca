namespace BatchPrint.Core.Localization;

/// <summary>
/// 下拉框里一项语言：代码和显示名。
/// </summary>
public sealed record LanguageInfo(string Code, string NativeName);
