/*
 * Describes the rows of a settings editor. Each PropRow pairs a label and group with getter and
 * setter delegates, a kind, choice options, optional inline validation and integer limits. Opt
 * supplies the choice entries.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BatchPrint.Core;
using BatchPrint.Core.Localization;

namespace BatchPrint.App.Controls;

/// <summary>单项选项(显示文本 + 值)。</summary>
public sealed record Opt(string Text, object? Value)
{
    /// <summary>
    /// Lists that show items through ToString display the Text, not the record's generated form.
    /// </summary>
    public override string ToString() => Text;
}

public sealed class PropRow
{
    public string Key { get; init; }
    public string Group { get; init; } = "";
    public string Label { get; init; } = "";
    public PropKind Kind { get; init; }
    public List<Opt> Options { get; init; } = [];
    /// <summary>
    /// A row with no delegates reads null and ignores writes.
    /// </summary>
    public Func<object?> Get { get; init; } = () => null;
    public Action<object?> Set { get; init; } = _ => { };
    public Func<bool>? IsBold { get; init; }
    public bool Nullable { get; init; }
    public string? Hint { get; init; }

    /// <summary>内联校验: 返回 null/空 = 通过, 否则 = 错误信息。</summary>
    public Func<string, string?>? Validate { get; init; }

    // 数值行的上下界
    public int Min { get; init; } = int.MinValue;
    /// <summary>
    /// By default the limits span the full int range, matching the defaults of NumericBox.
    /// </summary>
    public int Max { get; init; } = int.MaxValue;
}
