/*
 * Drives one row of the print queue through property-change notifications that a WPF binding can
 * observe. The base class raises a single named property, or an empty name that marks every
 * property as changed. Format info, file size and modification time are captured once in the
 * constructor. Page count, status and error are the only mutable values, and each setter also
 * raises the computed properties that read it. Settings text is recomputed from the item's
 * overrides merged over a global settings object. Swapping that object through SetGlobal refreshes
 * every binding.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using BatchPrint.Core.Formats;
using BatchPrint.Core.Localization;
using BatchPrint.Core.Model;
using BatchPrint.Core.Printing;

namespace BatchPrint.App.Models;

public abstract class Observable : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;

	protected void Raise([CallerMemberName] string? name = null)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	protected void RaiseAll()
	{
		// WPF treats an empty property name as a change to all properties, so every binding on the
		// row re-reads.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
	}
}

/// <summary>One queue row. Wraps a <see cref="DocumentItem"/> with live status and pagecount state.</summary>
public sealed class DocumentRow : Observable
{
	/// <summary>
	/// Null when the registry has no format for the path; the badge then falls back to "?" on grey.
	/// </summary>
	private readonly FormatInfo? _info;
	private int _index;
	private int _pageCount = -2; // -2 = not requested, -1 = unknown, >=0 = known
	private ItemStatus _status;
	private string? _error;
	private PrintSettings _global;

	public DocumentRow(DocumentItem item, PrintSettings global)
	{
		Item = item;
		_global = global;
		_info = FormatRegistry.Get(item.Path);
		Badge = _info?.Badge ?? "?";
		// Conv is a static field, so it is already initialized before any constructor runs.
		BadgeBrush = (Brush)Conv.ConvertFromString(_info?.BadgeColor ?? "#888888")!;
		try
		{
			var fi = new FileInfo(item.Path);
			// A missing file, or any exception such as an unreadable path, leaves size 0 and time
			// DateTime.MinValue.
			SizeBytes = fi.Exists ? fi.Length : 0;
			Modified = fi.Exists ? fi.LastWriteTimeUtc : DateTime.MinValue;
		}
		catch
		{
		}
	}

	public DocumentItem Item { get; }

	public string Name => Item.Name;

	public string TypeName => _info?.TypeName ?? L.T("未知");

	public string Badge { get; }

	public Brush BadgeBrush { get; }

	public long SizeBytes { get; }

	public DateTime Modified { get; }

	/// <summary>
	/// An archive source wins over the file's own directory, so extracted files show the archive
	/// instead.
	/// </summary>
	public string Folder => Item.ArchiveSource ?? (Path.GetDirectoryName(Item.Path) ?? "");

	public string SizeText
	{
		get
		{
			if (SizeBytes < 1024) return $"{SizeBytes} B";
			// Rounded up, so 1500 bytes gives 1.46, shown as "2 KB". Then 1572864 bytes falls
			// through to "1.5 MB".
			if (SizeBytes < 1024 * 1024) return $"{Math.Ceiling(SizeBytes / 1024.0):0} KB";
			return $"{SizeBytes / 1024.0 / 1024.0:0.#} MB";
		}
	}

	public int Index { get => _index; set { _index = value; Raise(); } }

	public int PageCount
	{
		get => _pageCount;
		// PagesText is computed from _pageCount, so it must be raised too or its binding keeps the
		// old text.
		set { _pageCount = value; Raise(); Raise(nameof(PagesText)); }
	}

	/// <summary>
	/// -2 shows "…", -1 shows "?", and 12 shows "12".
	/// </summary>
	public string PagesText => _pageCount == -2 ? "…" : _pageCount == -1 ? "?" : _pageCount.ToString();

	public ItemStatus Status
	{
		get => _status;
		set { _status = value; Raise(); Raise(nameof(StatusGlyph)); Raise(nameof(StatusBrush)); Raise(nameof(StatusTip)); }
	}

	public string? Error
	{
		get => _error;
		// Error changes only the tooltip; glyph and brush depend on status alone.
		set { _error = value; Raise(); Raise(nameof(StatusTip)); }
	}

	public string StatusGlyph => _status switch
	{
		ItemStatus.Processing => "\uE768", // Play
		ItemStatus.Succeeded => "\uE73E", // CheckMark
		ItemStatus.Failed => "\uE711", // Cancel (X)
		ItemStatus.Cancelled => "\uE711",
		_ => ""
	};

	/// <summary>
	/// Cancelled shares the failure glyph but falls through to grey here.
	/// </summary>
	public Brush StatusBrush => _status switch
	{
		ItemStatus.Processing => Brushes.DarkOrange,
		ItemStatus.Succeeded => (Brush)Conv.ConvertFromString("#13A10E")!,
		ItemStatus.Failed => (Brush)Conv.ConvertFromString("#D13438")!,
		_ => Brushes.Gray
	};

	public string? StatusTip => _status switch
	{
		ItemStatus.Succeeded => _error ?? L.T("打印成功"),
		ItemStatus.Failed => L.T("失败：") + _error,
		ItemStatus.Cancelled => L.T("已取消"),
		ItemStatus.Processing => L.T("正在打印…"),
		_ => null
	};

	/// <summary>Effective settings: global merged with this doc's overrides.</summary>
	public PrintSettings Effective => Item.Effective(_global);

	/// <summary>
	/// Effective merges again on every access, so each of these getters recomputes it.
	/// </summary>
	public string CopiesText => Effective.Copies.ToString();

	public string RangeText => !string.IsNullOrWhiteSpace(Effective.PageRange) ? Effective.PageRange : L.T("全部页面");

	public string PaperSourceText => Effective.PaperSource switch
	{
		PaperSources.PrinterDefault => L.T("打印机默认"),
		PaperSources.Auto => L.T("按页面尺寸"),
		var x => x
	};

	private ItemOverrides? O => Item.Overrides;

	/// <summary>
	/// Bold marks any set override, even one equal to the global value.
	/// </summary>
	public bool RangeBold => O?.PageRange != null;

	public bool PaperSourceBold => O?.PaperSource != null;

	/// <summary>
	/// False both when there are no overrides and when the override object is empty.
	/// </summary>
	public bool HasOverrides => O is { IsEmpty: false };

	public void SetGlobal(PrintSettings g)
	{
		_global = g;
		Refresh();
	}

	public void Refresh() => RaiseAll();

	public void ResetStatus()
	{
		// Both setters raise StatusTip, so the tooltip ends consistent whichever runs last.
		Status = ItemStatus.Pending;
		Error = null;
	}

	private static readonly BrushConverter Conv = new();
}
