// 命令行入口与退出码约定的实现。
using System.Text.Json;
using System.Text.Json.Serialization;
using BatchPrint.Core.Cli;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Layout;
using BatchPrint.Core.Licensing;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Lists;
using BatchPrint.Core.Model;
using BatchPrint.Core.Printing;
using BatchPrint.Core.Reports;

/// <summary>
/// Dispatches the command line to one of three paths and turns each outcome into an exit code: 0
/// for success, 1 for estimate errors or an unlicensed check, 2 for bad arguments, usage or failed
/// activation, and the runner's own code after a print run. Licence commands are handled first from
/// the raw arguments; otherwise the parsed command line yields settings and items, which go either
/// to the estimator or to PrintRunner. Results go to stdout as one JSON line, while warnings and
/// progress go to stderr.
/// </summary>
internal class Program
{
	[STAThread]
	internal static int Main(string[] args)
	{
		// stdout 有管道/重定向时 .NET 默认按 ASCII 编码，说明文字会乱码，
		// 入口处统一设为 UTF-8。
		Console.OutputEncoding = System.Text.Encoding.UTF8;
		return Run(args);
	}

	// --register 和 --license 在参数解析之前处理，
	// 其后的许可证密钥等值不会交给 CommandLine.Parse。
	internal static int Run(string[] args)
	{
		// The language is set before any message is written so that all output is localized; if
		// peeking fails, the language falls back to "auto".
		try { Loc.Set(CommandLine.PeekLang(args)); }
		catch { Loc.Set("auto"); }

		int ri = Array.FindIndex(args, a => a.Equals("--register", StringComparison.OrdinalIgnoreCase));
		// The values are the arguments after --register up to the next "--" option, so "--register
		// KEY X --lang en" gives [KEY, X].
		if (ri >= 0)
			return Register([.. args.Skip(ri + 1).TakeWhile(a => !a.StartsWith("--"))]);

		if (args.Any(a => a.Equals("--license", StringComparison.OrdinalIgnoreCase)))
		{
			LicenseState ls = LicenseManager.Current;
			Console.WriteLine(LicenseManager.Describe(ls));
			if (ls.Problem is not null) Console.Error.WriteLine(ls.Problem);
			return ls.IsLicensed ? 0 : 1;
		}

		CommandLine cli;
		try
		{
			// --help is no option of Parse, so it is left out of what Parse reads. Help is checked
			// only after parsing succeeds, so an invalid argument reports its error plus the usage
			// text instead.
			cli = CommandLine.Parse([.. args.Where(a => a != "--help")]);
			if (args.Length == 0 || args.Contains("--help") || args.Contains("-h"))
			{
				Console.WriteLine(CommandLine.Usage);
				return 2;
			}
		}
		catch (ArgumentException e)
		{
			Console.Error.WriteLine(L.T("参数错误：") + e.Message);
			Console.Error.WriteLine(CommandLine.Usage);
			return 2;
		}

		try
		{
			var settings = cli.BuildSettings(null);
			var (items, itemErrors) = cli.BuildItems();
			foreach (string w in itemErrors) Console.Error.WriteLine(w);
			if (items.Count == 0)
			{
				Console.Error.WriteLine(L.T("参数错误：") + L.T("没有可打印的文件"));
				return 2;
			}

			if (cli.Estimate)
			{
				var counts = items.Select(i =>
				{
					// A file that cannot be opened counts as -1 pages, which keeps the counts
					// aligned by index with the items.
					try { using var src = FormatRegistry.Open(i.Path, i.Overrides?.Password); return src.PageCount; }
					catch { return -1; }
				}).ToList();
				var rows = Estimator.Estimate(items, counts, settings,
					out int sheets, out int mixed);
				Console.WriteLine(JsonSerializer.Serialize(new { rows, sheets, mixedPaper = mixed }, Json.Options));
				return rows.Any(r => r.Error is not null) ? 1 : 0;
			}

			// The printer is required only for a real print run, not for estimates.
			if (string.IsNullOrWhiteSpace(cli.Printer))
			{
				Console.Error.WriteLine(L.T("参数错误：") + L.T("必须使用 --printer 指定打印机"));
				return 2;
			}

			string? printerProblem = PrinterCatalog.Validate(cli.Printer);
			if (printerProblem is not null) { Console.Error.WriteLine(L.T("参数错误：") + printerProblem); return 2; }

			var runner = new PrintRunner();
			runner.Progress += (n, total, name) => Console.Error.WriteLine($"[{n}/{total}] {name}");

			using var cts = new CancellationTokenSource();
			// Cancelling the event keeps the process alive, so the runner stops through the token
			// and the summary is still written.
			Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
			var result = runner.Run(items, cli.Printer, settings, cts.Token);

			if (cli.ReportCsv is not null) ReportCsv.Write(cli.ReportCsv, result);

			// stdout 输出一行结果摘要 JSON，便于脚本解析
			var summary = new
			{
				printer = result.Printer,
				succeeded = result.Succeeded,
				failed = result.Failed,
				cancelled = result.CancelledCount,
				elapsedSeconds = Math.Round(result.Elapsed.TotalSeconds, 2),
				outputs = result.Outputs,
				fatalError = result.FatalError,
				items = result.Items.Select(r => new { r.Index, r.Name, r.StatusText, r.SourcePages, r.PrintedSides, r.Error, r.Outputs })
			};
			Console.WriteLine(JsonSerializer.Serialize(summary, Json.Options));
			return result.ExitCode;
		}
		catch (Exception e) when (e is ArgumentException or FormatException)
		{
			// Only argument and format errors map to exit code 2; any other exception escapes Run.
			Console.Error.WriteLine(L.T("参数错误：") + e.Message);
			return 2;
		}
	}

	// --register 之后的值：许可证密钥（可附带第二个值），或 request / remove。
	internal static int Register(List<string> values)
	{
		if (values.Count == 0)
		{
			Console.Error.WriteLine(L.T("参数错误：") + L.T("--register 需要许可证密钥"));
			return 2;
		}
		// "request" and "remove" are matched case-insensitively before a value is treated as a
		// licence key.
		if (values[0].Equals("request", StringComparison.OrdinalIgnoreCase))
		{
			Console.WriteLine(L.F("离线激活请求码：{0}", LicenseManager.RequestCode()));
			return 0;
		}
		if (values[0].Equals("remove", StringComparison.OrdinalIgnoreCase))
		{
			LicenseManager.Unregister();
			Console.WriteLine(L.T("已从当前 Windows 用户移除许可证"));
			return 0;
		}
		LicenseState s = LicenseManager.Register(values[0], values.Count > 1 ? values[1] : null);
		if (!s.IsLicensed)
		{
			Console.Error.WriteLine(L.T("激活失败：") + s.Problem);
			return 2;
		}
		Console.WriteLine(LicenseManager.Describe(s));
		return 0;
	}
}
