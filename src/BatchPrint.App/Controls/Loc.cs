/*
 * Lets XAML text follow the chosen language. The Tr markup extension binds to a shared LocText per
 * key, and its Value is read through L.T. When Loc.Changed fires, every cached LocText raises
 * PropertyChanged, so bound text refreshes without rebuilding views. LocFonts separately replaces
 * the UiFont resource.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using BatchPrint.Core.Localization;

namespace BatchPrint.App.Controls;

public sealed class LocText : INotifyPropertyChanged
{
    /// <summary>
    /// One instance per key, kept so each can be notified on a language change; entries are never
    /// removed.
    /// </summary>
    private static readonly Dictionary<string, LocText> Cache = new();
    private readonly string _key;
    /// <summary>
    /// Subscribed once, when the type is first used.
    /// </summary>
    static LocText() => Loc.Changed += () =>
    {
        foreach (var t in Cache.Values) t.PropertyChanged?.Invoke(t, new PropertyChangedEventArgs(nameof(Value)));
    };
    private LocText(string key) => _key = key;
    public string Value => L.T(_key);
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The same key always returns the same instance.
    /// </summary>
    public static LocText Of(string key) => Cache.TryGetValue(key, out var t) ? t : Cache[key] = new LocText(key);
}

[MarkupExtensionReturnType(typeof(object))]
public sealed class TrExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";
    public TrExtension() { }
    public TrExtension(string key) => Key = key;
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // A literal backslash-n in the key becomes a real line break before lookup.
        var key = Key.Replace("\\n", "\n");
        var b = new Binding(nameof(LocText.Value)) { Source = LocText.Of(key), Mode = BindingMode.OneWay };
        return b.ProvideValue(serviceProvider);
    }
}

/// <summary>将 UiFont 资源设为当前语言的界面字体。</summary>
public static class LocFonts
{
    public static void Apply()
    {
        if (Application.Current == null) return;
        // Replacing the resource updates every DynamicResource reference to UiFont; the early
        // return covers running with no Application.
        Application.Current.Resources["UiFont"] = new System.Windows.Media.FontFamily(Loc.UiFont);
    }
}
