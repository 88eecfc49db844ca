/*
 * STAND-IN for the AutoUpdater.NET library, which NuGet does not serve here: only the members
 * FormSettings calls. Start downloads the update description from the URL, lets
 * ParseUpdateInfoEvent turn it into an UpdateInfoEventArgs, compares its version with the running
 * program's and reports through CheckForUpdateEvent on the UI thread. DownloadUpdate fetches the
 * installer into DownloadPath and starts it with the installer arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;

namespace AutoUpdaterDotNET;

public enum RemindLaterFormat { Minutes, Hours, Days }

public class Mandatory
{
    public bool Value { get; set; }
}

public class UpdateInfoEventArgs : EventArgs
{
    public string CurrentVersion { get; set; }
    public string DownloadURL { get; set; }
    public Mandatory Mandatory { get; set; }
    public string ExecutablePath { get; set; }
    public string InstallerArgs { get; set; }
    public bool IsUpdateAvailable { get; set; }
    public Version InstalledVersion { get; set; }
    public Exception Error { get; set; }
}

public class ParseUpdateInfoEventArgs : EventArgs
{
    public ParseUpdateInfoEventArgs(string remoteData) => RemoteData = remoteData;
    public string RemoteData { get; }
    public UpdateInfoEventArgs UpdateInfo { get; set; }
}

public static class AutoUpdater
{
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);
    public delegate void ParseUpdateInfoHandler(ParseUpdateInfoEventArgs args);

    public static event CheckForUpdateEventHandler CheckForUpdateEvent;
    public static event ParseUpdateInfoHandler ParseUpdateInfoEvent;

    /// <summary>
    /// This stub only stores LetUserSelectRemindLater, the remind-later values, ReportErrors,
    /// TopMost and ExecutablePath and never reads them, whereas AutoUpdater.NET uses these settings
    /// for its update dialogs.
    /// </summary>
    public static bool LetUserSelectRemindLater { get; set; }
    public static RemindLaterFormat RemindLaterTimeSpan { get; set; }
    public static int RemindLaterAt { get; set; }
    public static bool ReportErrors { get; set; }
    public static string DownloadPath { get; set; }
    public static string InstallationPath { get; set; }
    public static string ExecutablePath { get; set; }
    public static bool TopMost { get; set; }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static async void Start(string url)
    {
        var args = new UpdateInfoEventArgs { InstalledVersion = Assembly.GetEntryAssembly()?.GetName().Version };
        try
        {
            var parse = new ParseUpdateInfoEventArgs(await Http.GetStringAsync(url));
            ParseUpdateInfoEvent?.Invoke(parse);
            if (parse.UpdateInfo is not null)
            {
                parse.UpdateInfo.InstalledVersion = args.InstalledVersion;
                args = parse.UpdateInfo;
                args.IsUpdateAvailable = Version.TryParse(args.CurrentVersion, out var online)
                                         && args.InstalledVersion is not null && online > args.InstalledVersion;
            }
        }
        catch (Exception e)
        {
            args.Error = e;
        }
        Application.Current.Dispatcher.Invoke(() => CheckForUpdateEvent?.Invoke(args));
    }

    /// <summary>
    /// This stub downloads synchronously with no progress window and either returns true or throws,
    /// while AutoUpdater.NET shows a download dialog and returns whether the download went through.
    /// </summary>
    public static bool DownloadUpdate(UpdateInfoEventArgs args)
    {
        string folder = DownloadPath ?? Path.GetTempPath();
        Directory.CreateDirectory(folder);
        string installer = Path.Combine(folder, Path.GetFileName(new Uri(args.DownloadURL).LocalPath));
        using (var source = Http.GetStreamAsync(args.DownloadURL).GetAwaiter().GetResult())
        using (var file = File.Create(installer))
            source.CopyTo(file);
        Process.Start(new ProcessStartInfo(installer, args.InstallerArgs ?? "") { UseShellExecute = true, WorkingDirectory = InstallationPath ?? folder });
        return true;
    }
}
