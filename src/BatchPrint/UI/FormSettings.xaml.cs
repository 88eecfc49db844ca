/*
 * Settings window for checking updates and uploading logs. On load it asks RPCApi for the upgrade
 * info to show the online version. The update button sends the same signed request through
 * AutoUpdater, whose parse handler turns the server JSON into update details and whose check
 * handler asks the user, downloads the update and shuts the program down. The log button zips the
 * .log and .config files under the app data folder, uploads them under the printer serial given to
 * the constructor, and deletes the zip.
 */
using AutoUpdaterDotNET;
using BatchPrint.Base;
using BatchPrint.Models;
using BatchPrint.Serivces;
using Helper.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows;

namespace BatchPrint.UI
{
    /// <summary>
    /// FormSettings.xaml 的交互逻辑
    /// </summary>
    public partial class FormSettings : Window
    {
        /// <summary>
        /// Serial of the printer passed in by the caller; when it is empty or blank, log upload is
        /// refused.
        /// </summary>
        private string _PrinterSN = string.Empty;
        public FormSettings(string current_printer)
        {
            _PrinterSN = current_printer;
            InitializeComponent();

            // Runs for every window opened; the settings it writes to AutoUpdater are static and
            // shared, and the subscriptions made here are removed in Window_Closed.
            AutoUpdate_Init();
        }

        /// <summary>
        /// 初始化自动更新组件
        /// </summary>
        private void AutoUpdate_Init()
        {          
            string path = Path.Combine(Path.GetTempPath(), Config.AppName, "Upgrade");

            //固定本机系统使用中文
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture("zh-CN");

            AutoUpdater.LetUserSelectRemindLater = true;
            // Together with RemindLaterAt below, a postponed update is offered again after one
            // minute.
            AutoUpdater.RemindLaterTimeSpan = RemindLaterFormat.Minutes;
            AutoUpdater.RemindLaterAt = 1;
            AutoUpdater.ReportErrors = true;//发生错误时是否抛出错误信息

            AutoUpdater.DownloadPath = path;
            AutoUpdater.InstallationPath = path;
            AutoUpdater.ExecutablePath = "Setup.exe";//会被自动重写，所以写啥都一样
            AutoUpdater.TopMost = true;//FORM窗口是否置于顶层

            AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
            AutoUpdater.ParseUpdateInfoEvent += AutoUpdateOnParseUpdateInfoEvent;
        }

        /// <summary>
        /// 解析JSON数据，转成AutoUpdater能识别的类型
        /// </summary>
        /// <param name="args"></param>
        private void AutoUpdateOnParseUpdateInfoEvent(ParseUpdateInfoEventArgs args)
        {
            // The server answer has the same return_code shape as RPCApi answers; when the code is
            // non-zero, UpdateInfo is left unset and no update description is produced.
            var upgradeInfo = JsonSerializer.Deserialize<UpgradeInfo>(args.RemoteData);
            if (upgradeInfo.return_code == 0)
            {
                // Only is_force equal to 1 makes the update mandatory; any other value lets the
                // user decline.
                args.UpdateInfo = new UpdateInfoEventArgs
                {
                    CurrentVersion = upgradeInfo.return_data.Version,
                    DownloadURL = upgradeInfo.return_data.DownUrl,                    
                    Mandatory = new Mandatory
                    {
                        Value = upgradeInfo.return_data.is_force == 1,
                    },
                    ExecutablePath = "Setup.exe",
                    InstallerArgs = "/S",//安静模式
                };
            }
        }

        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            //更新检查结束后会回调给此方法做判断

            if (args.IsUpdateAvailable)
            {
                // The online version label is updated only when the installed version is known.
                if (args.InstalledVersion != null)
                {
                    lbl_OnlineVersion.Text = "V" + args.CurrentVersion;
                }

                string msg = "检查新版本返回，在线版本：" + (args.CurrentVersion != null ? args.CurrentVersion : "（空）");
                if (args.Mandatory != null)
                {
                    msg += "，强制性：" + args.Mandatory.Value.ToString();    //服务器给了强制性参数，本地的强制性参数将会被覆盖。
                }

                if (args.Error != null)
                {
                    msg += "\r\n错误信息：" + args.Error.Message;
                }

                Logger.Info(msg);

                var dialogResult =
                    MessageBox.Show("有新版本可用，是否立即更新？", "更新提示", MessageBoxButton.YesNo, MessageBoxImage.Information);

                if (dialogResult == MessageBoxResult.Yes)
                {
                    // The window closes and the application shuts down only after DownloadUpdate
                    // reports success, so a failed download leaves the program running.
                    if (AutoUpdater.DownloadUpdate(args))
                    {
                        Close();
                        Application.Current.Shutdown();
                    }
                }
            }
            else
            {
                if (args.Error != null)
                {
                    // An error whose message contains this text, while no online version was read,
                    // is shown as already up to date rather than as an error.
                    if (string.IsNullOrEmpty(args.CurrentVersion) && args.Error.Message.Contains("access a non-existing field.", StringComparison.InvariantCultureIgnoreCase))
                    {
                        MessageBox.Show("当前版本已是最新。", "更新提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    MessageBox.Show(args.Error.Message, "更新出错", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("当前版本已是最新。", "更新提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lbl_InstalledVersion.Text = Config.AppVersion;

            // GetUpgradeInfo catches its own exceptions and returns return_code -1, so a failed
            // lookup only shows the fallback label.
            var state = await RPCApi.GetUpgradeInfo(Config.AppVersion, Config.SoftwareType);
            if (state.return_code != 0)
            {
                lbl_OnlineVersion.Text = "V1.0";            //如果检查失败，通常是接口故障
                return;
            }

            // A success with an empty version leaves the label blank instead of showing a lone
            // "V".
            if (string.IsNullOrEmpty(state.return_data.Version))
            {
                lbl_OnlineVersion.Text = "";  //如果检查失败，通常是接口故障
            }
            else
            {
                lbl_OnlineVersion.Text = "V" + state.return_data.Version;
            }
        }

        private async void Window_Activated(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Builds the same signed GetUpgradeInfo query as RPCApi.Url, plus version and ver_type,
        /// but hands the URL to AutoUpdater; the answer comes back through the two handlers
        /// subscribed in AutoUpdate_Init.
        /// </summary>
        private async void ButtonClick_UpdateCheck(object sender, RoutedEventArgs e)
        {
            string version = Config.AppVersion;
            int soft_type = Config.SoftwareType;

            string url = Config.Get_Config("Config", "UpgradeServerPath", "http://update.example:8080/mcp/v2/sys/") + "GetUpgradeInfo";
            var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var sign = Config.GetSign(t);

            url = $"{url}?time_stamp={t}&sign={sign}&version={version}&ver_type={soft_type}";
            AutoUpdater.Start(url);
        }

        private void ButtonClick_Close(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void ButtonClick_UploadLog(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_PrinterSN))
            {
                MessageBox.Show("请在主界面选择一个打印机再上传日志。", "出错了", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string logDirectory = Config.AppDataPath;

            // 临时日志压缩包路径
            var tempPath = Path.Combine(Path.GetTempPath(), Config.AppName, $"BatchPrintLogs_{DateTime.Now:yyMMdd_HHmmss}.zip" );
            CreateLogZip(logDirectory, tempPath);

            var result = await RPCApi.UpLogFileAsync(_PrinterSN, tempPath);
            // UpLogFileAsync turns errors into its returned text, so the zip is deleted whether or
            // not the upload worked.
            File.Delete(tempPath);

            MessageBox.Show($"通过制造编号{_PrinterSN}上传日志文件结果：\r\n{result}", "上传日志", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // Create a zip file with selected files
        public static void CreateLogZip(string sourceDir, string zipPath)
        {
            // Extensions are compared after lower-casing, so App.LOG is included while a.log.bak
            // is not.
            string[] allowedExtensions = { ".log", ".config" };

            var files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories)
                .Where(f => allowedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToArray();

            // Trailing separators are trimmed so that Substring(baseFullPath.Length + 1) skips
            // exactly one separator: with sourceDir C:\Data\ the base is C:\Data (7 characters),
            // and C:\Data\logs\a.log becomes the entry logs\a.log.
            string baseFullPath = new DirectoryInfo(sourceDir).FullName
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // File.Create overwrites any existing zip at zipPath.
            using (FileStream zipToOpen = File.Create(zipPath))
            using (var archive = new ZipArchive(zipToOpen, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    string entryName = file.Substring(baseFullPath.Length + 1);
                    try
                    {
                        var newEntry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                        // FileShare.ReadWrite allows reading a log that a logger still holds open
                        // for writing.
                        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var entryStream = newEntry.Open())
                        {
                            fs.CopyTo(entryStream);
                        }
                    }
                    catch (Exception ex)
                    {
                        //忽略无法访问的文件，记录日志
                        Logger.Error("创建日志压缩包时，添加文件 " + file + " 出错：" + ex.Message);

                        // Skipped files are logged; an entry created before the failure stays in
                        // the archive, possibly empty.
                        continue;
                    }
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // AutoUpdater's events are static, so without this a closed window would stay
            // referenced and its handlers would run again on a later check.
            AutoUpdater.CheckForUpdateEvent -= AutoUpdaterOnCheckForUpdateEvent;
            AutoUpdater.ParseUpdateInfoEvent -= AutoUpdateOnParseUpdateInfoEvent;
        }
    }


}
