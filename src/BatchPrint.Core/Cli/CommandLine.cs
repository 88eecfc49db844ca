/*
 * Turns the arguments of a scripted run into print settings and a list of documents. Parse fills
 * the properties in one pass. BuildSettings then starts from a settings file or a baseline,
 * applies the output folder and every --set pair in order through reflection, and normalises the
 * result. BuildItems gathers documents from a list file and from the input paths, while PeekLang
 * and Usage serve startup.
 */
using System.Globalization;
using System.Reflection;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Lists;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;

namespace BatchPrint.Core.Cli;

/// <summary>
/// 命令行接口，便于计划任务 / 脚本批量调用。
/// </summary>
public sealed class CommandLine
{
    public List<string> Inputs { get; } = new();
    public string? ListFile { get; set; }
    public string? Printer { get; set; }
    public string? SettingsFile { get; set; }
    public string? OutputDir { get; set; }
    public bool Print { get; set; }
    public bool Exit { get; set; }
    public bool Estimate { get; set; }
    public string? ReportCsv { get; set; }
    public string? Lang { get; set; }

    /// <summary>
    /// Holds --set pairs in the order given, as a list, so duplicates survive and the later pair
    /// wins when applied.
    /// </summary>
    public List<(string Key, string Value)> Sets { get; } = new();

    public static CommandLine Parse(IReadOnlyList<string> args)
    {
        var cmd = new CommandLine();
        for (int i = 0; i < args.Count; i++)
        {
            string a = args[i];
            // Consumes the following argument as the option's value. A missing value, or one
            // starting with "--", throws, so "--printer --print" is an error instead of naming a
            // printer "--print".
            string Next() => i + 1 < args.Count && !args[i + 1].StartsWith("--")
                ? args[++i]
                : throw new ArgumentException(L.F("参数 {0} 缺少取值", a));
            // Option names match ignoring case, while inputs keep the case they were typed in.
            switch (a.ToLowerInvariant())
            {
                case "--list": cmd.ListFile = Next(); break;
                case "--printer": cmd.Printer = Next(); break;
                case "--settings": cmd.SettingsFile = Next(); break;
                case "--output-dir": cmd.OutputDir = Next(); break;
                case "--report": cmd.ReportCsv = Next(); break;
                case "--lang": cmd.Lang = Next(); break;
                case "--print": cmd.Print = true; break;
                case "--exit": cmd.Exit = true; break;
                case "--estimate": cmd.Estimate = true; break;
                case "--set":
                    string kv = Next();
                    int eq = kv.IndexOf('=');
                    // Rejects a value with no '=' or with '=' at index 0 (no name). "Copies=2"
                    // yields ("Copies", "2"). Only the name is trimmed, and the value keeps
                    // everything after the first '=', so "Text=a=b" sets "a=b".
                    if (eq <= 0) throw new ArgumentException(L.F("--set 需要 名称=值 形式：{0}", kv));
                    cmd.Sets.Add((kv[..eq].Trim(), kv[(eq + 1)..]));
                    break;
                default:
                    // Any other token beginning with "--" is an unknown option; everything else is
                    // taken as a file or folder path.
                    if (a.StartsWith("--")) throw new ArgumentException(L.F("未知参数：{0}", a));
                    cmd.Inputs.Add(a);
                    break;
            }
        }
        return cmd;
    }

    public PrintSettings BuildSettings(PrintSettings? baseline = null)
    {
        // A settings file replaces the baseline entirely; with neither, the defaults of a new
        // PrintSettings are used.
        var s = SettingsFile != null
            ? SettingsStore.Load(SettingsFile)
            : (baseline ?? new PrintSettings()).Clone();
        if (OutputDir != null) s.OutputFolder = Path.GetFullPath(OutputDir);
        // Applied after the file and the output folder, in command-line order, so --set overrides
        // both and a repeated key ends with its last value. Normalize runs last so it sees the
        // final values.
        foreach (var (key, value) in Sets) Apply(s, key, value);
        s.Normalize();
        return s;
    }

    public static void Apply(object target, string key, string value)
    {
        // Dotted keys walk nested objects: for "A.B", property A is read from target and B is set
        // on the object it holds. A null along the way throws.
        string[] parts = key.Split('.');
        object owner = target;
        for (int i = 0; i < parts.Length - 1; i++)
        {
            owner = Prop(owner, parts[i]).GetValue(owner)
                    ?? throw new ArgumentException(L.F("设置项无效：{0}", key));
        }
        var p = Prop(owner, parts[^1]);
        // Nullable types are unwrapped first. Enums parse by name ignoring case, so "grayscale"
        // gives ColorMode.Grayscale. bool accepts only true/false in any case. Other types go
        // through Convert with the invariant culture, so "1.5" means one and a half in any locale.
        // A value that cannot be converted throws from these calls.
        var type = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
        object val = type.IsEnum ? Enum.Parse(type, value, true)
            : type == typeof(bool) ? bool.Parse(value)
            : type == typeof(string) ? value
            : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        p.SetValue(owner, val);
    }

    /// <summary>
    /// Names match ignoring case, so "copies" finds Copies; only public instance properties count.
    /// </summary>
    private static PropertyInfo Prop(object o, string name) =>
        o.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
        ?? throw new ArgumentException(L.F("未知设置项：{0}", name));

    /// <summary>
    /// List-file items come first, then each input in order. Relative paths resolve against the
    /// current directory, folders are scanned, and every file from any source goes through
    /// ExpandItem. Missing or unsupported files are returned as messages instead of thrown, so one
    /// bad path does not stop the run.
    /// </summary>
    public (List<DocumentItem> items, List<string> missing) BuildItems()
    {
        var items = new List<DocumentItem>();
        var missing = new List<string>();
        if (ListFile != null)
        {
            var r = ListIO.Load(ListFile);
            foreach (var it in r.Items) items.AddRange(ExpandItem(it));
            missing.AddRange(r.Missing.Select(m => L.T("文件不存在：") + m));
        }
        foreach (var input in Inputs)
        {
            string f = Path.GetFullPath(input);
            if (Directory.Exists(f))
                items.AddRange(FolderScanner.Scan(f).SelectMany(p => ExpandItem(new DocumentItem { Path = p })));
            else if (File.Exists(f))
            {
                if (FormatRegistry.IsSupported(f)) items.AddRange(ExpandItem(new DocumentItem { Path = f }));
                else missing.Add(L.T("不支持的文件：") + f);
            }
            else missing.Add(L.T("文件不存在：") + f);
        }
        return (items, missing);
    }

    /// <summary>
    /// Returns a sequence, so one item, such as an archive, can become several.
    /// </summary>
    internal static IEnumerable<DocumentItem> ExpandItem(DocumentItem it) => ArchiveExpander.ExpandItem(it);

    /// <summary>
    /// Built on each read rather than stored, so the text follows the language in effect when it is
    /// shown.
    /// </summary>
    public static string Usage => string.Join(Environment.NewLine, new[]
    {
        L.T("用法：bpcli [文件或文件夹 ...] [--list 列表.bplist|txt|csv] --printer \"打印机名称\""),
        "            " + L.T("[--settings 设置.bpsettings] [--output-dir 目录] [--set 名称=值 ...]"),
        "            [--estimate] " + L.T("[--report 报告.csv]") + " [--lang auto|zh-CN|zh-TW|en|ja|ko|de|fr|es|ru]",
        L.T("示例：") + "bpcli a.pdf b.docx --printer \"Microsoft Print to PDF\" --output-dir out --set Copies=2 --set PageRange=1,last",
        L.T("许可证：bpcli --register 密钥 [响应码] | --register request | --register remove | --license"),
        L.T("返回码：0 全部成功；1 部分失败或取消；2 参数错误"),
    });

    /// <summary>扫描 --lang 的值。</summary>
    public static string? PeekLang(IReadOnlyList<string> args)
    {
        // Returns the value after the first "--lang", matched ignoring case. Unlike Parse it never
        // throws, so the language can be set before other arguments are checked. The loop stops
        // one short of the end because a trailing "--lang" has no value.
        for (int i = 0; i + 1 < args.Count; i++)
            if (args[i].Equals("--lang", StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        return null;
    }
}
