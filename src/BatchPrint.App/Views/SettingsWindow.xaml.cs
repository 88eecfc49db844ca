/*
 * Edits a private copy of the print settings across four tabs: general controls, an advanced
 * property grid, a watermark editor with live preview, and output and post-processing options.
 * Values flow both ways: LoadAll and LoadCommon push _s into the controls while _loading is set,
 * and Collect pulls every control back into _s whenever a watched control changes, then refreshes
 * the grid, summary, illustration and preview. The advanced grid writes straight into _s through
 * row closures, and its Changed event pushes the result back into the general tab. Export,
 * estimate and OK call Collect first; OK then validates and normalizes before closing, and the
 * caller reads Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BatchPrint.App.Controls;
using BatchPrint.Core.Layout;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Lists;
using BatchPrint.Core.Model;
using BatchPrint.Core.Printing;
using BatchPrint.Core.Rendering;

namespace BatchPrint.App.Views;

public partial class SettingsWindow : DialogWindow
{
	/// <summary>
	/// Working copy edited by every control and by the advanced grid. Import and reset replace it
	/// wholesale, so code must read the field rather than keep an old instance.
	/// </summary>
	private PrintSettings _s;
	/// <summary>
	/// Printer whose paper trays fill the source lists; null leaves only the two built-in choices.
	/// </summary>
	private readonly string? _printer;
	/// <summary>
	/// Run by the estimate button; returns per-item rows plus total pages and sheets, which
	/// EstimateWindow displays.
	/// </summary>
	private readonly Func<PrintSettings, (List<EstimateRow> Rows, int Pages, int Sheets)> _estimate;
	private readonly PropertyGrid _advanced = new(searchable: true);
	/// <summary>
	/// Per-window list, because ColorChoices builds a new list on each access, so LoadAll can
	/// append a custom colour without affecting any other list.
	/// </summary>
	private readonly List<Opt> _colors = ColorChoices;
	/// <summary>
	/// True while code is filling controls. Collect returns early then, so the change events raised
	/// by programmatic assignments cannot copy half-loaded controls back into _s.
	/// </summary>
	private bool _loading;

	/// <summary>
	/// Same object as _s. It is validated and normalized only after OK has run, and the caller's
	/// original settings are never touched because the constructor clones them.
	/// </summary>
	public PrintSettings Result => _s;

	/// <summary>
	/// Each option property builds new Opt objects on every access; Value is what PrintSettings
	/// stores and Text is what the combo boxes display through DisplayMemberPath.
	/// </summary>
	public static List<Opt> CollationOpts => new()
	{
		new(L.T("按文档"), Collation.ByDocument),
		new(L.T("按页"), Collation.ByPage),
		new(L.T("同打印机设置"), Collation.AsPrinter)
	};

	public static List<Opt> ColorOpts => new()
	{
		new(L.T("同打印机设置"), ColorMode.AsPrinter),
		new(L.T("彩色"), ColorMode.Color),
		new(L.T("灰度"), ColorMode.Grayscale)
	};

	public static List<Opt> OrientationOpts => new()
	{
		new(L.T("同文档"), OrientationMode.AsDocument),
		new(L.T("纵向"), OrientationMode.Portrait),
		new(L.T("横向"), OrientationMode.Landscape)
	};

	public static List<Opt> DuplexOpts => new()
	{
		new(L.T("同打印机设置"), DuplexMode.AsPrinter),
		new(L.T("单面"), DuplexMode.Simplex),
		new(L.T("双面（长边翻转）"), DuplexMode.LongEdge),
		new(L.T("双面（短边翻转）"), DuplexMode.ShortEdge)
	};

	/// <summary>
	/// Values are the counts stored in PagesPerSheet. LoadCommon and UpdateSummary look the current
	/// value up here with First, so a count other than 1, 2, 4, 6, 9 or 16 throws
	/// InvalidOperationException.
	/// </summary>
	public static List<Opt> NUpOpts => new()
	{
		new(L.T("不重排页面"), 1),
		new(L.T("每张 2 页"), 2),
		new(L.T("每张 4 页（2×2）"), 4),
		new(L.T("每张 6 页（3×2）"), 6),
		new(L.T("每张 9 页（3×3）"), 9),
		new(L.T("每张 16 页（4×4）"), 16)
	};

	public static List<Opt> PaperOpts => new()
	{
		new(L.T("同文档"), PaperSizeKind.AsDocument),
		new("A3", PaperSizeKind.A3),
		new("A4", PaperSizeKind.A4),
		new("A5", PaperSizeKind.A5),
		new("B5", PaperSizeKind.B5),
		new("Letter", PaperSizeKind.Letter),
		new("Legal", PaperSizeKind.Legal)
	};

	public static List<Opt> ScaleOpts => new()
	{
		new(L.T("仅缩小（大页缩小，小页原样）"), ScaleMode.Shrink),
		new(L.T("适合纸张"), ScaleMode.Fit),
		new(L.T("填满纸张（可能裁切）"), ScaleMode.Fill),
		new(L.T("实际大小"), ScaleMode.ActualSize)
	};

	public static List<Opt> CoverOpts => new()
	{
		new(L.T("文件名（带批印通标识）"), CoverTemplate.FileNameWithMark),
		new(L.T("文件名"), CoverTemplate.FileName),
		new(L.T("文件名（不含扩展名）"), CoverTemplate.FileNameNoExt),
		new(L.T("文件夹名称"), CoverTemplate.FolderName),
		new(L.T("文件夹路径"), CoverTemplate.FolderPath),
		new(L.T("空白页"), CoverTemplate.Blank),
		new(L.T("详细信息"), CoverTemplate.Details)
	};

	public static List<Opt> PositionOpts => new()
	{
		new(L.T("居中"), WatermarkPosition.Center),
		new(L.T("左上"), WatermarkPosition.TopLeft),
		new(L.T("上方居中"), WatermarkPosition.TopCenter),
		new(L.T("右上"), WatermarkPosition.TopRight),
		new(L.T("左下"), WatermarkPosition.BottomLeft),
		new(L.T("下方居中"), WatermarkPosition.BottomCenter),
		new(L.T("右下"), WatermarkPosition.BottomRight)
	};

	/// <summary>
	/// Values are hex colour strings; UpdatePreview parses them with ColorConverter, and LoadAll
	/// matches them against the saved colour ignoring case.
	/// </summary>
	public static List<Opt> ColorChoices => new()
	{
		new(L.T("红色"), "#E53935"),
		new(L.T("灰色"), "#808080"),
		new(L.T("黑色"), "#000000"),
		new(L.T("蓝色"), "#1373D2"),
		new(L.T("绿色"), "#2E7D32"),
		new(L.T("橙色"), "#F57C00")
	};

	public static List<Opt> SourceOpts(string? printer)
	{
		List<Opt> list = new() { new(L.T("打印机默认"), PaperSources.PrinterDefault), new(L.T("按页面尺寸自动选择"), PaperSources.Auto) };
		if (printer != null)
			list.AddRange(PrinterCatalog.PaperSources(printer).Select(s => new Opt(s, s)));
		return list;
	}

	public SettingsWindow(PrintSettings settings, string? printer,
		Func<PrintSettings, (List<EstimateRow>, int, int)> estimate)
	{
		InitializeComponent();
		// Cloning means cancelling the dialog leaves the caller's settings exactly as they were.
		_s = settings.Clone();
		_printer = printer;
		_estimate = estimate;

		AdvancedHost.Content = _advanced;

		// Item sources must be set before LoadAll, which selects items from them.
		CollationBox.ItemsSource = CollationOpts;
		ColorBox.ItemsSource = ColorOpts;
		OrientationBox.ItemsSource = OrientationOpts;
		DuplexBox.ItemsSource = DuplexOpts;
		NUpBox.ItemsSource = NUpOpts;
		SourceBox.ItemsSource = SourceOpts(printer);
		CoverBox.ItemsSource = CoverOpts;
		WmColor.ItemsSource = _colors;

		OutHint.Text = L.T("使用文件端口的虚拟打印机时，自动按模板命名并保存到输出文件夹，不再弹出“另存为”对话框。可用宏：{Index:000} 序号、{FileName}、{FileNameNoExt}、{Date}、{Time}。留空文件夹则由打印机自行询问。");

		// 水印宏按钮
		WmPosition.ItemsSource = PositionOpts;
		// Each macro button replaces the current selection in the watermark text, or inserts at
		// the caret if nothing is selected. It then moves the caret past the macro and returns
		// focus to the text box.
		string[] macros = { "{FileName}", "{Page}", "{Pages}", "{Date}", "{Time}", "{Folder}", "{Index}" };
		foreach (string m in macros)
		{
			Button b = new() { Content = m, Style = (Style)FindResource("ToolbarButton"), Margin = new Thickness(0, 0, 4, 0), Foreground = (Brush)FindResource("BlueBrush") };
			b.Click += (_, _) => { WmText.SelectedText = m; WmText.CaretIndex = WmText.SelectionStart + m.Length; WmText.Focus(); };
			MacroPanel.Children.Add(b);
		}

		// Handlers are attached only after this first load, so filling the controls here cannot
		// trigger Collect.
		LoadAll();

		// Every watched control funnels into Collect, which rewrites all of _s from the controls
		// rather than only the changed field.
		foreach (ComboBox cb in new[] { CollationBox, ColorBox, OrientationBox, DuplexBox, NUpBox, SourceBox, CoverBox, WmColor, WmPosition })
			cb.SelectionChanged += (_, _) => Collect();
		CopiesBox.ValueChanged += (_, _) => Collect();
		RepeatBox.ValueChanged += (_, _) => Collect();
		WmSize.ValueChanged += (_, _) => Collect();
		foreach (CheckBox cb in new[] { CoverCheck, ReportCheck, WmEnabled })
		{
			cb.Checked += (_, _) => Collect();
			cb.Unchecked += (_, _) => Collect();
		}
		RangeAll.Checked += (_, _) => Collect();
		// Choosing a custom range moves focus to the range box so typing can start at once.
		RangeSome.Checked += (_, _) => { Collect(); RangeText.Focus(); };
		// Typing a range ticks the custom-range button automatically. This is skipped while
		// loading, so refreshing the text from _s leaves the buttons as LoadCommon set them;
		// clearing the text does not switch back to all pages.
		RangeText.TextChanged += (_, _) => { if (!_loading && RangeText.Text.Length > 0) RangeSome.IsChecked = true; Collect(); };
		WmText.TextChanged += (_, _) => Collect();
		WmOpacity.ValueChanged += (_, _) => Collect();
		WmAngle.ValueChanged += (_, _) => Collect();
		// The grid has already written into _s. This pushes those values back into the general tab
		// with _loading set, so the resulting events do not run Collect, then refreshes the
		// summary and drawings.
		_advanced.Changed += _ => { _loading = true; LoadCommon(); _loading = false; UpdateSummary(); };
	}

	/// <summary>
	/// Fills every tab from _s, including the watermark, output and post-action controls, and
	/// builds a fresh set of grid rows. It runs at start-up, after import and after reset; any
	/// unrecognized post action selects PostNone.
	/// </summary>
	private void LoadAll()
	{
		_loading = true;
		LoadCommon();
		WmEnabled.IsChecked = _s.Watermark.Enabled;
		WmText.Text = _s.Watermark.Text;
		WmSize.Value = (int)_s.Watermark.FontSize;
		// A saved colour missing from the list is appended with its hex string as label and then
		// selected, so a custom colour survives a round trip. Example: "#123456" becomes a seventh
		// entry at index 6.
		WmColor.SelectedItem = _colors.FirstOrDefault(o => string.Equals((string?)o.Value, _s.Watermark.Color, StringComparison.OrdinalIgnoreCase));
		if (WmColor.SelectedItem == null)
		{
			_colors.Add(new Opt(_s.Watermark.Color, _s.Watermark.Color));
			WmColor.SelectedIndex = _colors.Count - 1;
		}
		WmOpacity.Value = _s.Watermark.Opacity;
		WmAngle.Value = _s.Watermark.Angle;
		WmPosition.SelectedItem = PositionOpts.First(o => Equals(o.Value, _s.Watermark.Position));
		OutFolder.Text = _s.OutputFolder;
		OutTemplate.Text = _s.OutputNameTemplate;
		(_s.PostAction switch { PostAction.Delete => PostDelete, PostAction.Move => PostMove, PostAction.Copy => PostCopy, _ => PostNone }).IsChecked = true;
		PostFolder.Text = _s.PostFolder;
		RemoveDefault.IsChecked = _s.RemoveSuccessfulDefault;
		// Rows are rebuilt because their tray list depends on the printer and their defaults are
		// freshly captured.
		_advanced.SetRows(AdvancedRows());
		_loading = false;
		UpdateSummary();
	}

	/// <summary>
	/// Fills only the controls the advanced grid can also change, so it can be reused after grid
	/// edits without touching watermark or output fields.
	/// </summary>
	private void LoadCommon()
	{
		CopiesBox.Value = _s.Copies;
		RepeatBox.Value = _s.ListRepeat;
		CollationBox.SelectedItem = CollationOpts.First(o => Equals(o.Value, _s.Collation));
		ColorBox.SelectedItem = ColorOpts.First(o => Equals(o.Value, _s.ColorMode));
		OrientationBox.SelectedItem = OrientationOpts.First(o => Equals(o.Value, _s.Orientation));
		DuplexBox.SelectedItem = DuplexOpts.First(o => Equals(o.Value, _s.Duplex));
		NUpBox.SelectedItem = NUpOpts.First(o => Equals(o.Value, _s.PagesPerSheet));
		// A saved tray name this printer does not report is added to SourceBox's own list, so it
		// stays selected instead of falling back to the default.
		var sources = (List<Opt>)SourceBox.ItemsSource!;
		Opt? src = sources.FirstOrDefault(o => Equals(o.Value, _s.PaperSource));
		if (src == null) { src = new Opt(_s.PaperSource, _s.PaperSource); sources.Add(src); }
		SourceBox.SelectedItem = src;
		// A blank or whitespace range means all pages; the text is still copied into the box
		// either way.
		bool all = string.IsNullOrWhiteSpace(_s.PageRange);
		RangeAll.IsChecked = all;
		RangeSome.IsChecked = !all;
		RangeText.Text = _s.PageRange;
		CoverCheck.IsChecked = _s.CoverPage;
		CoverBox.SelectedItem = CoverOpts.First(o => Equals(o.Value, _s.CoverTemplate));
		ReportCheck.IsChecked = _s.ReportPage;
	}

	/// <summary>
	/// OutFolder, OutTemplate, PostFolder, the post-action buttons and RemoveDefault have no change
	/// handlers. Their values reach _s only when Collect runs for some other reason, which is why
	/// the export, estimate, browse and OK handlers call it first.
	/// </summary>
	private void Collect()
	{
		if (_loading) return;
		_s.Copies = CopiesBox.Value;
		_s.ListRepeat = RepeatBox.Value;
		_s.Collation = Selected(CollationBox, _s.Collation);
		_s.ColorMode = Selected(ColorBox, _s.ColorMode);
		_s.Orientation = Selected(OrientationBox, _s.Orientation);
		_s.Duplex = Selected(DuplexBox, _s.Duplex);
		_s.PagesPerSheet = Selected(NUpBox, _s.PagesPerSheet);
		_s.PaperSource = Selected(SourceBox, _s.PaperSource);
		// With all pages chosen, any text left in the range box is discarded and an empty range is
		// stored.
		_s.PageRange = RangeSome.IsChecked == true ? RangeText.Text.Trim() : "";
		_s.CoverPage = CoverCheck.IsChecked == true;
		_s.CoverTemplate = Selected(CoverBox, _s.CoverTemplate);
		_s.ReportPage = ReportCheck.IsChecked == true;
		_s.Watermark.Enabled = WmEnabled.IsChecked == true;
		_s.Watermark.Text = WmText.Text;
		_s.Watermark.FontSize = WmSize.Value;
		// With no colour selected, the existing colour is kept through Selected's fallback.
		_s.Watermark.Color = Selected(WmColor, _s.Watermark.Color);
		// The slider snaps to whole steps from 0 to 100, so the cast loses nothing.
		_s.Watermark.Opacity = (int)WmOpacity.Value;
		_s.Watermark.Angle = WmAngle.Value;
		_s.Watermark.Position = Selected(WmPosition, _s.Watermark.Position);
		_s.OutputFolder = OutFolder.Text.Trim();
		_s.OutputNameTemplate = OutTemplate.Text.Trim();
		_s.PostAction = PostDelete.IsChecked == true ? PostAction.Delete : PostMove.IsChecked == true ? PostAction.Move : PostCopy.IsChecked == true ? PostAction.Copy : PostAction.None;
		_s.PostFolder = PostFolder.Text.Trim();
		_s.RemoveSuccessfulDefault = RemoveDefault.IsChecked == true;
		// Refreshes the grid so it shows values changed on the other tabs.
		_advanced.RefreshAll();
		UpdateSummary();
	}

	/// <summary>
	/// Returns the selected Opt's value when it is of type T and otherwise the fallback, so an
	/// empty selection leaves the field unchanged. Example: NUpBox holding a boxed 4 yields 4 for T
	/// int.
	/// </summary>
	internal static T Selected<T>(ComboBox c, T fallback) => c.SelectedItem is Opt o && o.Value is T t ? t : fallback;

	/// <summary>
	/// Co, Bo, In and Te build grid rows bound through getter and setter closures. IsBold compares
	/// the current value with the default passed in, so the grid can mark changed values. Co
	/// compares boxed values with Equals, which matches enums and ints by value; In unboxes the
	/// grid's value as int, and Te turns null into an empty string.
	/// </summary>
	internal static PropRow Co(string g, string label, List<Opt> opts, Func<object?> get, Action<object?> set, object? def, string? hint = null)
		=> new() { Group = g, Label = label, Kind = PropKind.Choice, Options = opts, Get = get, Set = set, Hint = hint, IsBold = () => !Equals(get(), def) };
	internal static PropRow Bo(string g, string label, Func<bool> get, Action<bool> set, bool def, string? hint = null)
		=> new() { Group = g, Label = label, Kind = PropKind.Bool, Get = () => get(), Set = v => set(v is true), Hint = hint, IsBold = () => get() != def };
	internal static PropRow In(string g, string label, Func<int> get, Action<int> set, int def, int min, int max, string? hint = null)
		=> new() { Group = g, Label = label, Kind = PropKind.Int, Get = () => get(), Set = v => set((int)v!), Min = min, Max = max, Hint = hint, IsBold = () => get() != def };
	internal static PropRow Te(string g, string label, Func<string> get, Action<string> set, string def, string? hint = null, Func<string, string?>? validate = null)
		=> new() { Group = g, Label = label, Kind = PropKind.Text, Get = () => get(), Set = v => set((string?)v ?? ""), Hint = hint, Validate = validate, IsBold = () => get() != def };

	/// <summary>
	/// A fresh PrintSettings supplies every row's default. The closures read and write the _s field
	/// itself, so edits land in whatever working copy is current.
	/// </summary>
	private List<PropRow> AdvancedRows()
	{
		PrintSettings d = new();
		string doc = L.T("文档打印设置"), lay = L.T("页面布局"), nup = L.T("多页合一"), ren = L.T("渲染"), li = L.T("文档列表"), svc = L.T("服务页");
		// Copies are limited to 1-999, list repeats to 1-99 and the gap to 0-50 whole millimetres,
		// with any fraction truncated on display. The page-range row uses the same validator as
		// OK.
		return new List<PropRow>
		{
			Te(doc, L.T("页码范围"), () => _s.PageRange, v => _s.PageRange = v, d.PageRange, L.T("示例：1-3,5,last；留空表示全部页面"), PageRangeParser.Validate),
			In(doc, L.T("份数"), () => _s.Copies, v => _s.Copies = v, d.Copies, 1, 999),
			Co(doc, L.T("逐份方式"), CollationOpts, () => _s.Collation, v => _s.Collation = (Collation)v!, d.Collation),
			In(doc, L.T("打印整个列表次数"), () => _s.ListRepeat, v => _s.ListRepeat = v, d.ListRepeat, 1, 99),
			Co(doc, L.T("双面打印"), DuplexOpts, () => _s.Duplex, v => _s.Duplex = (DuplexMode)v!, d.Duplex),
			Bo(doc, L.T("逆序打印（文档内页面倒序）"), () => _s.Reverse, v => _s.Reverse = v, d.Reverse),
			Bo(doc, L.T("单一打印作业模式"), () => _s.SingleJob, v => _s.SingleJob = v, d.SingleJob, L.T("整个列表合并为一个打印作业，严格保证顺序，不会与他人作业交错")),
			Te(doc, L.T("打印作业名称"), () => _s.JobNameTemplate, v => _s.JobNameTemplate = v, d.JobNameTemplate, L.T("宏：{FileName} {FileNameNoExt} {Index} {Date} {Time}")),

			Co(lay, L.T("纸张大小"), PaperOpts, () => _s.PaperSize, v => _s.PaperSize = (PaperSizeKind)v!, d.PaperSize),
			Co(lay, L.T("页面方向"), OrientationOpts, () => _s.Orientation, v => _s.Orientation = (OrientationMode)v!, d.Orientation),
			Co(lay, L.T("缩放模式"), ScaleOpts, () => _s.Scale, v => _s.Scale = (ScaleMode)v!, d.Scale),
			Bo(lay, L.T("自动旋转（使页面方向与纸张一致）"), () => _s.AutoRotate, v => _s.AutoRotate = v, d.AutoRotate),
			Co(lay, L.T("对齐方式"), new List<Opt> { new(L.T("居中"), PageAlign.Center), new(L.T("左上角"), PageAlign.TopLeft) }, () => _s.Align, v => _s.Align = (PageAlign)v!, d.Align),
			Co(lay, L.T("颜色模式"), ColorOpts, () => _s.ColorMode, v => _s.ColorMode = (ColorMode)v!, d.ColorMode),
			Co(lay, L.T("纸张来源"), SourceOpts(_printer), () => _s.PaperSource, v => _s.PaperSource = (string)v!, d.PaperSource),

			Co(nup, L.T("多页合一"), NUpOpts, () => _s.PagesPerSheet, v => _s.PagesPerSheet = (int)v!, d.PagesPerSheet),
			In(nup, L.T("页面间距（毫米）"), () => (int)_s.NUpGapMm, v => _s.NUpGapMm = v, (int)d.NUpGapMm, 0, 50),
			Bo(nup, L.T("绘制页面边框"), () => _s.NUpBorder, v => _s.NUpBorder = v, d.NUpBorder),
			Bo(nup, L.T("纵向优先排列"), () => _s.NUpColumnFirst, v => _s.NUpColumnFirst = v, d.NUpColumnFirst),

			Co(ren, L.T("渲染分辨率（DPI）"), new List<Opt> { new("150", 150), new("200", 200), new("300", 300), new("600", 600) }, () => _s.Dpi, v => _s.Dpi = (int)v!, d.Dpi, L.T("分辨率越高越清晰，速度越慢")),

			Bo(li, L.T("允许重复添加同一文件"), () => _s.AllowDuplicates, v => _s.AllowDuplicates = v, d.AllowDuplicates),
			Bo(li, L.T("添加文件夹时包含子文件夹"), () => _s.IncludeSubfolders, v => _s.IncludeSubfolders = v, d.IncludeSubfolders),

			Bo(svc, L.T("打印封面页"), () => _s.CoverPage, v => _s.CoverPage = v, d.CoverPage),
			Co(svc, L.T("封面页模板"), CoverOpts, () => _s.CoverTemplate, v => _s.CoverTemplate = (CoverTemplate)v!, d.CoverTemplate),
			Bo(svc, L.T("打印报告页"), () => _s.ReportPage, v => _s.ReportPage = v, d.ReportPage)
		};
	}

	/// <summary>
	/// Rebuilds the summary from _s, except the tray line, which shows the selected item's label.
	/// </summary>
	private void UpdateSummary()
	{
		string src = (SourceBox.SelectedItem as Opt)?.Text ?? "";
		SummaryText.Text = L.F("份数：{0}（{1}）", _s.Copies, CollationOpts.First(o => Equals(o.Value, _s.Collation)).Text) + "\n"
			+ L.F("打印整个列表：{0} 次", _s.ListRepeat) + "\n"
			+ L.F("纸张来源：{0}", src) + "\n"
			+ L.F("页码范围：{0}", string.IsNullOrWhiteSpace(_s.PageRange) ? L.T("全部页面") : _s.PageRange) + "\n"
			+ L.F("多页合一：{0}", NUpOpts.First(o => Equals(o.Value, _s.PagesPerSheet)).Text) + "\n"
			+ L.F("打印封面页：{0}", _s.CoverPage ? L.T("是") : L.T("否")) + "\n"
			+ L.F("打印报告页：{0}", _s.ReportPage ? L.T("是") : L.T("否")) + "\n"
			+ L.F("水印：{0}", _s.Watermark.Enabled ? _s.Watermark.Text : L.T("无"));
		// Validate returns null for a valid range and an error text otherwise. The box turns pale
		// red only while a custom range is selected and invalid, so all pages never shows the
		// error colour.
		RangeText.Background = RangeSome.IsChecked == true && PageRangeParser.Validate(RangeText.Text) != null ? new SolidColorBrush(Color.FromRgb(0xFD, 0xE7, 0xE9)) : Brushes.White;
		DrawIllustration();
		UpdatePreview();
	}

	/// <summary>示意图：绘制当前份数与「多页合一」设置下的纸面样式。</summary>
	private void DrawIllustration()
	{
		Illustration.Children.Clear();
		const double W = 92, H = 124;
		// At most three copies are drawn, centred on the 320-wide canvas. Three need 3×(92+44)−44
		// = 364, so the first starts at x = −22 and the canvas clips the edges; a single copy is
		// 92 wide and starts at 114.
		int copies = Math.Min(_s.Copies, 3);
		var grid = SheetPlanner.Grid(_s.PagesPerSheet);
		int perRow = grid.Cols;
		int perCol = grid.Rows;
		// The grid's Landscape flag decides whether its first or its second count becomes the
		// column count: the illustration draws a portrait sheet.
		bool landscape = grid.Landscape;

		double totalW = copies * (W + 44) - 44;
		double left0 = (320 - totalW) / 2;
		for (int p = 0; p < copies; p++)
		{
			double x = left0 + p * (W + 44);
			// 画出后面几页
			for (int back = 2; back >= 0; back--)
			{
				// Each copy is a stack of three sheets drawn from back (2) to front (0), each step
				// 16 right and 24 down, so the front one covers the rest. The corner number is 3 −
				// back, so the front sheet reads 3.
				double xx = x + back * 16;
				double yy = 80 - back * 24;
				var shadow = new System.Windows.Shapes.Rectangle { Width = W, Height = H, Fill = Brushes.White, Stroke = new SolidColorBrush(Color.FromRgb(0x8A, 0x97, 0xA5)), StrokeThickness = 1 };
				Canvas.SetLeft(shadow, xx); Canvas.SetTop(shadow, yy);
				Illustration.Children.Add(shadow);

				int cols = landscape ? perCol : perRow;
				int rows = landscape ? perRow : perCol;
				// One page per sheet always draws a single cell, whatever the grid returns.
				if (_s.PagesPerSheet <= 1) { cols = 1; rows = 1; }
				// Cells share the sheet less a 6-unit margin on each side. Example for a 2×2 grid:
				// cw = 80/2 = 40 and ch = 112/2 = 56, so the title bar is min(52, 36×0.3) = 10.8
				// high.
				double cw = (W - 12) / cols, ch = (H - 12) / rows;
				for (int i = 0; i < cols * rows; i++)
				{
					// Cells fill left to right, then top to bottom: i % cols is the column and i /
					// cols the row.
					double cx = xx + 6 + (i % cols) * cw, cy = yy + 6 + (i / cols) * ch;
					// 标题文字
					var title = new System.Windows.Shapes.Rectangle { Width = cw - 4, Height = Math.Min(ch - 4, (cw - 4) * 0.3), Fill = new SolidColorBrush(Color.FromRgb(0x5B, 0xA7, 0xE6)) };
					Canvas.SetLeft(title, cx); Canvas.SetTop(title, cy);
					Illustration.Children.Add(title);
					// 正文线条
					for (int ln = 1; ln <= 3 && ln * 6 + title.Height < ch - 4; ln++)
					{
						// Up to three body lines are drawn, the third 60% wide, and only while
						// they still fit below the title inside the cell.
						var line = new System.Windows.Shapes.Rectangle { Width = (cw - 4) * (ln == 3 ? 0.6 : 1), Height = 2, Fill = new SolidColorBrush(Color.FromRgb(0xC5, 0xCE, 0xD8)) };
						Canvas.SetLeft(line, cx); Canvas.SetTop(line, cy + title.Height + ln * 6);
						Illustration.Children.Add(line);
					}
				}
				var pageNo = new TextBlock { Text = (3 - back).ToString(), FontSize = 10, Foreground = Brushes.DimGray };
				Canvas.SetLeft(pageNo, xx + W - 12); Canvas.SetTop(pageNo, yy + H - 16);
				Illustration.Children.Add(pageNo);
			}
		}
	}

	/// <summary>
	/// The labels show the slider values, but the preview itself is drawn from _s.Watermark, so it
	/// reflects what Collect stored.
	/// </summary>
	private void UpdatePreview()
	{
		WmOpacityText.Text = $"{(int)WmOpacity.Value}%";
		WmAngleText.Text = $"{(int)WmAngle.Value}°";
		bool on = WmEnabled.IsChecked == true;
		// The watermark editors are enabled only while the enable box is ticked.
		foreach (var c in new UIElement[] { WmText, MacroPanel, WmSize, WmColor, WmOpacity, WmAngle, WmPosition })
			c.IsEnabled = on;
		var w = _s.Watermark;
		PreviewText.Visibility = w.Enabled ? Visibility.Visible : Visibility.Collapsed;
		// Macros are expanded with a fixed file name and numbers, item 1 and page 1 of 3, so the
		// preview shows what each macro produces.
		PreviewText.Text = Macros.Expand(w.Text, new MacroContext { FilePath = "C:\\" + L.T("文档") + "\\" + L.T("合同.pdf"), DisplayName = L.T("合同.pdf"), Index = 1, Page = 1, Pages = 3 });
		// The 210-wide preview represents the 595-point A4 width, and 96/72 converts points to WPF
		// units, a factor of about 0.47. Size 60 previews at 28.2 and size 11 at 5.2; anything
		// under 8.5 is held at 4.
		PreviewText.FontSize = Math.Max(4, w.FontSize * 210.0 / 595.0 * 96.0 / 72.0);  // 预览区小于A4，按比例缩小
		// The opacity setting is inverted into brush opacity with a floor of 0.15: 0 gives 1.0, 60
		// gives 0.4×0.85+0.15 = 0.49, and 100 gives 0.15. A colour string ColorConverter cannot
		// parse throws, and the preview turns red.
		try { PreviewText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(w.Color)) { Opacity = Math.Clamp((100 - w.Opacity) / 100.0 * 0.85 + 0.15, 0, 1) }; }
		catch { PreviewText.Foreground = Brushes.Red; }
		// Rotation is about the text's centre because the markup sets RenderTransformOrigin to
		// 0.5,0.5.
		PreviewText.RenderTransform = new System.Windows.Media.RotateTransform(w.Angle);
		(PreviewText.HorizontalAlignment, PreviewText.VerticalAlignment) = w.Position switch
		{
			WatermarkPosition.TopLeft => (HorizontalAlignment.Left, VerticalAlignment.Top),
			WatermarkPosition.TopCenter => (HorizontalAlignment.Center, VerticalAlignment.Top),
			WatermarkPosition.TopRight => (HorizontalAlignment.Right, VerticalAlignment.Top),
			WatermarkPosition.BottomLeft => (HorizontalAlignment.Left, VerticalAlignment.Bottom),
			WatermarkPosition.BottomCenter => (HorizontalAlignment.Center, VerticalAlignment.Bottom),
			WatermarkPosition.BottomRight => (HorizontalAlignment.Right, VerticalAlignment.Bottom),
			_ => (HorizontalAlignment.Center, VerticalAlignment.Center)
		};
	}

	// 水印预设
	private void PresetConfidential_Click(object sender, RoutedEventArgs e) => Preset(L.T("机密"), 60, "#E53935", 60, -45, WatermarkPosition.Center);
	private void PresetPageNo_Click(object sender, RoutedEventArgs e) => Preset(L.T("第 {Page} 页 / 共 {Pages} 页"), 11, "#000000", 0, 0, WatermarkPosition.BottomRight);
	private void PresetFileName_Click(object sender, RoutedEventArgs e) => Preset("{FileName}", 10, "#808080", 0, 0, WatermarkPosition.TopCenter);
	/// <summary>
	/// Replaces the whole watermark object and sets the controls under _loading, so no assignment
	/// collects half a preset. It then runs Collect once to sync everything and redraw; the
	/// confidential preset, for example, stores opacity 60 and angle −45.
	/// </summary>
	private void Preset(string text, int size, string color, int opacity, int angle, WatermarkPosition pos)
	{
		_s.Watermark = new WatermarkSettings { Enabled = true, Text = text, FontSize = size, Color = color, Opacity = opacity, Angle = angle, Position = pos };
		_loading = true;
		WmEnabled.IsChecked = true;
		WmText.Text = text;
		WmSize.Value = size;
		WmOpacity.Value = opacity;
		WmAngle.Value = angle;
		// Exact match against the colour list, which contains every preset colour.
		WmColor.SelectedItem = _colors.FirstOrDefault(o => Equals(o.Value, color));
		WmPosition.SelectedItem = PositionOpts.First(o => Equals(o.Value, pos));
		_loading = false;
		Collect();
	}

	private void Export_Click(object sender, RoutedEventArgs e)
	{
		// Collecting first includes the text fields that have no change handlers.
		Collect();
		Microsoft.Win32.SaveFileDialog dlg = new() { Filter = SettingsStore.Filter, FileName = L.T("打印设置.bpsettings"), Title = L.T("导出设置") };
		if (dlg.ShowDialog(this) != true) return;
		try
		{
			SettingsStore.Save(dlg.FileName, _s);
			MessageWindow.Info(L.T("设置已导出到：\n") + dlg.FileName);
		}
		catch (Exception ex) { MessageWindow.Error(L.T("导出失败：") + ex.Message); }
	}

	private void Import_Click(object sender, RoutedEventArgs e)
	{
		Microsoft.Win32.OpenFileDialog dlg = new() { Filter = SettingsStore.Filter, Title = L.T("导入设置") };
		if (dlg.ShowDialog(this) != true) return;
		// _s is replaced only when Load succeeds; on failure the current settings and controls
		// stay as they were.
		try { _s = SettingsStore.Load(dlg.FileName); LoadAll(); }
		catch (Exception ex) { MessageWindow.Error(L.T("导入失败：") + ex.Message); }
	}

	private void Reset_Click(object sender, RoutedEventArgs e)
	{
		if (!MessageWindow.Confirm(L.T("确定要将所有设置恢复为默认值吗？"), L.T("恢复默认"), L.T("恢复默认"))) return;
		// Resets every field, watermark and output included, then reloads all tabs.
		_s = new PrintSettings();
		LoadAll();
	}

	private void Estimate_Click(object sender, RoutedEventArgs e)
	{
		Collect();
		// The wait cursor is cleared in finally even if the estimate throws; the exception then
		// propagates and no window opens.
		Mouse.OverrideCursor = Cursors.Wait;
		(List<EstimateRow> Rows, int Pages, int Sheets) result;
		try { result = _estimate(_s); }
		finally { Mouse.OverrideCursor = null; }
		new EstimateWindow(result.Rows, result.Pages, result.Sheets) { Owner = this }.ShowDialog();
	}

	private void Help_Click(object sender, RoutedEventArgs e) => MessageWindow.Info(
		L.T("常规：份数、逐份方式、列表重复、颜色、方向、双面、纸盒、多页合一、页码范围、封面/报告页。\n")
		+ L.T("高级：所有参数的完整列表，可搜索；粗体表示与默认值不同。\n")
		+ L.T("水印：在每页上叠加文字，支持宏。\n")
		+ L.T("输出与后处理：虚拟打印机自动保存位置、打印成功后移动/复制/删除源文件。\n\n")
		+ L.T("工具栏“导出/导入”可保存多套设置方案（.bpsettings）。"), L.T("设置帮助"));

	private void BrowseOut_Click(object sender, RoutedEventArgs e)
	{
		Microsoft.Win32.OpenFolderDialog dlg = new() { Title = L.T("选择输出文件夹") };
		// Collect runs here because the text box has no change handler of its own.
		if (dlg.ShowDialog(this) == true) { OutFolder.Text = dlg.FolderName; Collect(); }
	}

	private void BrowsePost_Click(object sender, RoutedEventArgs e)
	{
		Microsoft.Win32.OpenFolderDialog dlg = new() { Title = L.T("选择目标文件夹") };
		if (dlg.ShowDialog(this) == true) { PostFolder.Text = dlg.FolderName; Collect(); }
	}

	/// <summary>
	/// Order is collect, validate, normalize, close. A bad range switches to tab 0, which holds the
	/// range box; move or copy without a target folder switches to tab 3, the output tab, while
	/// delete and none need no folder.
	/// </summary>
	private void Ok_Click(object sender, RoutedEventArgs e)
	{
		Collect();
		string? err = PageRangeParser.Validate(_s.PageRange);
		if (err != null) { Tabs.SelectedIndex = 0; MessageWindow.Error(err); return; }
		if (_s.PostAction is PostAction.Move or PostAction.Copy && string.IsNullOrWhiteSpace(_s.PostFolder))
		{ Tabs.SelectedIndex = 3; MessageWindow.Error(L.T("请选择“打印后处理”的目标文件夹。")); return; }
		// Normalize runs only on OK, so Result is unnormalized after a cancel.
		_s.Normalize();
		DialogResult = true;
	}
}
