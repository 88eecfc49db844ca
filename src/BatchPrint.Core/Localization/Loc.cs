/*
 * Keeps the active interface language and turns Chinese source strings into their translations.
 * Set resolves a preference through Normalize or Detect, swaps in the translation table and an
 * English fallback table, updates thread cultures, and raises Changed only when the resolved code
 * differs. T reads those two tables and returns the key itself when neither has a nonempty value.
 * Tables come from embedded JSON resources and are cached per code for the life of the process.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace BatchPrint.Core.Localization;

/// <summary>
/// 中文在代码里写成键（代码可读、翻译文件只做查表），找不到就原样返回。
/// 所以忘了补翻译不会显示成空白，只是以中文回退。
/// </summary>
public static class Loc
{
    public const string Auto = "auto";

    /// <summary>源语言。源码里的字面量就是它，查表时取键原样。</summary>
    public const string Source = "zh-CN";

    /// <summary>
    /// A missing resource is cached as an empty table, so a code without a file simply shows the
    /// source keys.
    /// </summary>
    static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> Tables = new();
    /// <summary>
    /// Null for the source language, which makes T return every key unchanged.
    /// </summary>
    static IReadOnlyDictionary<string, string>? _current;
    static IReadOnlyDictionary<string, string>? _fallback;

    /// <summary>语言变过。绑定层靠它把已经渲染出来的界面重放一遍。</summary>
    public static event Action? Changed;

    /// <summary>
    /// 打印内容用的字体，按当前语言选。
    /// </summary>
    public static string PrintFont => Current switch
    {
        "ja" => "Yu Gothic",
        "ko" => "Malgun Gothic",
        "zh-TW" => "Microsoft JhengHei",
        _ => "Microsoft YaHei",
    };

    public static string UiFont => Current switch
    {
        Source => "Microsoft YaHei UI, Segoe UI",
        "zh-TW" => "Microsoft JhengHei UI, Segoe UI",
        "ja" => "Yu Gothic UI, Meiryo UI, Segoe UI",
        "ko" => "Malgun Gothic, Segoe UI",
        _ => "Segoe UI, Microsoft YaHei UI",
    };

    public static bool IsChinese => Current.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 下拉框里列出的语言。
    /// </summary>
    public static IReadOnlyList<LanguageInfo> Languages { get; } =
    [
        new("zh-CN", L.T("简体中文")),
        new("zh-TW", L.T("繁體中文")),
        new("en", "English"),
        new("ja", L.T("日本語")),
        new("ko", "한국어"),
        new("de", "Deutsch"),
        new("fr", "Français"),
        new("es", "Español"),
        new("ru", "Русский"),
    ];

    /// <summary>当前语言代码。</summary>
    public static string Current { get; private set; } = Source;

    /// <summary>
    /// Holds auto or a resolved list code, never the raw input. Example: Set("ja-JP") stores ja.
    /// </summary>
    public static string Preference { get; private set; } = Auto;

    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo(Source);

    /// <summary>系统 UI 文化；是不变文化时退回安装语言。</summary>
    public static readonly CultureInfo SystemUiCulture =
        CultureInfo.CurrentUICulture.Name.Length > 0
            ? CultureInfo.CurrentUICulture
            : CultureInfo.InstalledUICulture;

    /// <summary>"auto" 或配置里的 Language。偏好为 auto 时记下 auto 本身，否则记下解析出的代码。</summary>
    public static void Set(string preference)
    {
        // An unrecognized code falls back to Detect, so Preference then stores the detected code
        // rather than auto.
        preference = string.IsNullOrWhiteSpace(preference) ? Auto : preference.Trim();
        string resolved = preference.Equals(Auto, StringComparison.OrdinalIgnoreCase)
            ? Detect() : Normalize(preference) ?? Detect();

        Preference = preference.Equals(Auto, StringComparison.OrdinalIgnoreCase) ? Auto : resolved;
        // Computed before Current is overwritten. Tables and cultures are refreshed on every call,
        // but the event fires only on an actual change.
        bool changed = resolved != Current;
        Current = resolved;
        Culture = CultureInfo.GetCultureInfo(resolved);
        // 源语言没有翻译表、回退表省一次无谓查找
        _current = resolved == Source ? null : Table(resolved);
        // zh-CN, zh-TW and en get no fallback; every other language looks up English when its own
        // table lacks a key.
        _fallback = resolved.StartsWith("zh", StringComparison.OrdinalIgnoreCase) || resolved == "en"
            ? null : Table("en");

        // 子线程新建的窗口走默认文化——不设这俩就会以操作系统界面语言显示按钮和日期。
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        // The default covers threads that have not set their own culture; this line covers the
        // calling thread itself.
        CultureInfo.CurrentUICulture = Culture;
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// 优先级：BATCHPRINT_LANG → 系统文化。
    /// </summary>
    public static string Detect()
    {
        string? env = Environment.GetEnvironmentVariable("BATCHPRINT_LANG");
        if (!string.IsNullOrWhiteSpace(env) && Normalize(env) is { } fromEnv)
            return fromEnv;
        return Map(SystemUiCulture);
    }

    /// <summary>沿 Parent 走：zh-Hant-HK→zh-Hant→zh；ja-JP-custom→ja-JP→ja。</summary>
    public static string Map(CultureInfo culture)
    {
        // Walks up Parent until the invariant culture, whose Name is empty, trying each name from
        // specific to neutral.
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            string n = c.Name;
            // 中文：语言中立的 "zh" 归简体
            if (n.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase)
             || n is "zh-TW" or "zh-HK" or "zh-MO") return "zh-TW";
            // Order matters. For zh-Hant-HK, the walk reaches zh-Hant and returns zh-TW before it
            // can reach neutral zh, which would give zh-CN.
            if (n.Equals("zh-Hans", StringComparison.OrdinalIgnoreCase)
             || n is Source or "zh-SG" or "zh") return Source;

            // 只认清单里的语种
            if (Languages.FirstOrDefault(l => l.Code.Equals(n, StringComparison.OrdinalIgnoreCase)) is { } hit)
                return hit.Code;
        }
        // Reached when no step matched. Example: pt-BR, then pt, then en.
        return "en";
    }

    /// <summary>
    /// 清单里的代码按清单写法返回，其余按文化映射；不认识的代码返回 null。
    /// </summary>
    public static string? Normalize(string code)
    {
        // List codes match case-insensitively and come back in list spelling, so EN returns en
        // without building a culture.
        if (Languages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) is { } hit)
            return hit.Code;
        // Other codes are parsed as cultures and mapped. Example: de-AT becomes de. A name the
        // runtime rejects gives null.
        try { return Map(CultureInfo.GetCultureInfo(code)); }
        catch (CultureNotFoundException) { return null; }
    }

    /// <summary>查不到返回键原样——可读的回退好过空串。当前表没有就查英文回退表。</summary>
    public static string T(string key)
    {
        if (_current is null) return key;
        // An empty translation counts as missing, so a blank entry falls through to English or to
        // the key.
        if (_current.TryGetValue(key, out string? v) && v.Length > 0) return v;
        if (_fallback is not null && _fallback.TryGetValue(key, out v) && v.Length > 0) return v;
        return key;
    }

    /// <summary>带占位符。中文串里用 {0} {1}，和英文串同一套序号。</summary>
    public static string F(string key, params object[] args) =>
        string.Format(Culture, T(key), args);

    /// <summary>
    /// 一个键本身以及它在所有语言下的写法（去重）——用来在下拉框里按任意语言匹配。
    /// </summary>
    public static IEnumerable<string> AllForms(string key) =>
        new[] { key }
            .Concat(Languages.Where(l => l.Code != Source)
                .Select(l => Table(l.Code).TryGetValue(key, out var v) ? v : null))
            .Where(static s => !string.IsNullOrEmpty(s))
            .Distinct()!;

    /// <summary>
    /// Under contention, GetOrAdd may run the factory more than once, but only one result is kept.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Table(string code) =>
        Tables.GetOrAdd(code, static c =>
        {
            // The resource name is Lang. plus the code plus .json. Example: Lang.zh-TW.json.
            using var s = typeof(Loc).Assembly.GetManifestResourceStream("Lang." + c + ".json");
            return s is null
                ? (IReadOnlyDictionary<string, string>)new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? [];
        });

    /// <summary>
    /// Strips the prefix and suffix, so Lang.ja.json yields ja. The result lists what is embedded,
    /// which need not match Languages.
    /// </summary>
    public static IEnumerable<string> ResourceLanguages() =>
        typeof(Loc).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("Lang.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n["Lang.".Length..^".json".Length]);
}
