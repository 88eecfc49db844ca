/*
 * Runs the main window. It keeps pending invoice files in _print_files, bound to lst_PrintFile,
 * adds them by dialog or drag and drop after extracting their pages, and checks single invoices
 * with the remote service, using the chosen cloud printer's remaining check count. PrintStart
 * settles the paper size, lays out the pages on a background STA thread and sends them as one
 * print job. _print_status_timer then polls that job every three seconds and moves item statuses
 * along until the job is no longer found. Closing the window deletes the extracted page images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Helper.Common;
using BatchPrint.Base;
using BatchPrint.Controllers;
using BatchPrint.Models;
using BatchPrint.Serivces;
using BatchPrint.UI;

namespace BatchPrint
{
    /// <summary>
    /// 主窗体
    /// </summary>
    public partial class FormMain : HandyControl.Controls.Window
    {
        /// <summary>
        /// 当前打印机可用查验次数
        /// </summary>
        private int _SN_avalable_times;
        /// <summary>
        /// 正在打印的任务ID
        /// </summary>
        private int printing_doc_id;
        /// <summary>
        /// 打印状态查询定时器
        /// </summary>
        private System.Threading.Timer _print_status_timer;
        /// <summary>
        /// 待打印的文件列表
        /// </summary>
        private List<PrintFileItem> _print_files = new List<PrintFileItem>();
        /// <summary>
        /// 可用的打印机列表
        /// </summary>
        private List<AvailablePrinter> _PrinterSN_list = new List<AvailablePrinter>();
        /// <summary>
        /// 当前选择的打印机序列号
        /// </summary>
        private string _PrinterSN = "";

        /// <summary>
        /// The app data and temp folders are created before logging starts, and the timer is built
        /// stopped: an Infinite due time and period mean it fires only after PrintStart calls
        /// Change.
        /// </summary>
        public FormMain()
        {
            InitializeComponent();
            if (!Directory.Exists(Config.AppDataPath))
            {
                Directory.CreateDirectory(Config.AppDataPath);
            }
            if (!Directory.Exists(Path.Combine(Path.GetTempPath(), Config.AppName)))
            {
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Config.AppName));
            }
            Logger.LogInit(Config.CompanyName, Config.AppName);
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            Logger.Info(string.Format("软件启动，程序集版本：{0}，文件版本：{1}", Assembly.GetExecutingAssembly().GetName().Version, fileVersion.FileVersion));

            lst_PrintFile.Items.Clear();
            lst_PrintFile.ItemsSource = _print_files;
            _PrinterSN_list = RPCApi.GetAvailablePrinterList();
            cbb_CloudPrinterSN.ItemsSource = _PrinterSN_list;
            txt_TotalInfo.Text = GetInvoiceSummaryInfo();
            FormatConversion._init();
            _print_status_timer = new System.Threading.Timer(OnPrintingStatusCheck, null, Timeout.Infinite, Timeout.Infinite);

            // UI thread exceptions are logged and marked Handled, so the application keeps running
            // after them.
            Application.Current.DispatcherUnhandledException += (object sender, DispatcherUnhandledExceptionEventArgs e) =>
            {
                Exception ex = e.Exception;
                string detail = "异常类型: " + ex.GetType().FullName + "\n消息: " + ex.Message + "\n堆栈跟踪:\n" + ex.StackTrace + "\n";
                Logger.Error("UI 线程发生异常: " + detail);
                e.Handled = true;
            };
            // Exceptions seen at this level can only be logged; whether the process is ending goes
            // into the log text.
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs e) =>
            {
                Exception ex = e.ExceptionObject as Exception;
                string detail = "异常类型: " + ex.GetType().FullName + "\n消息: " + ex.Message + "\n堆栈跟踪:\n" + ex.StackTrace + "\n" + string.Format("是否终止进程: {0}", e.IsTerminating);
                Logger.Error("发生未处理的异常: " + detail);
            };

            btn_Login.Visibility = Visibility.Hidden;
            btn_Test.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 拖放文件到窗体
        /// </summary>
        private void _FileDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // FileDrop data is an array of paths. Each .pdf or .ofd path is added and others
                // are skipped; e.Handled ends up holding the result for the last path.
                Array files = (Array)e.Data.GetData(DataFormats.FileDrop);
                for (int i = 0; i < files.Length; i++)
                {
                    string file = files.GetValue(i).ToString();
                    e.Handled = file.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase) || file.EndsWith(".ofd", StringComparison.CurrentCultureIgnoreCase);
                    if (e.Handled)
                    {
                        AddInvoiceFile(file);
                    }
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Logger.Info("软件退出。。。\r\n");
            // Stops the status timer, then deletes the extracted page image folder with its
            // contents; a failure to delete is only logged.
            _print_status_timer.Dispose();
            if (Directory.Exists(Config.InvoicePageFilePath))
            {
                try
                {
                    Directory.Delete(Config.InvoicePageFilePath, true);
                }
                catch (Exception ex)
                {
                    Logger.Warn("清除数据目录时出现异常：" + ex.Message);
                }
            }
            base.Close();
        }

        private void ButtonClick_Login(object sender, RoutedEventArgs e)
        {
            new FormLogin() { Owner = this }.ShowDialog();
        }

        private void ButtonClick_OpenSetting(object sender, RoutedEventArgs e)
        {
            // The current printer serial is handed to the settings dialog.
            new FormSettings(_PrinterSN) { Owner = this }.ShowDialog();
        }

        private void ButtonClick_OpenPrintSetting(object sender, RoutedEventArgs e)
        {
            // The print settings dialog gets the same list object that is on screen.
            Window form = new FormPrintSettings(_print_files);
            form.Owner = this;
            form.ShowDialog();
        }

        private void ButtonClick_PrintStart(object sender, RoutedEventArgs e)
        {
            PrintStart();
        }

        private void ButtonClick_Test(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// 删除一个待打印文件项
        /// </summary>
        private void FileItem_DeleteClick(object sender, RoutedEventArgs e)
        {
            PrintFileItem item = (sender as Button).DataContext as PrintFileItem;
            if (item != null && MessageBox.Show("删除当前待打印文件项？\r\n" + Path.GetFileName(item.FullPath), "确认", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                _print_files.Remove(item);
                // Setting ItemsSource to null and back makes the list reread _print_files, because
                // List<T> raises no change notifications.
                lst_PrintFile.ItemsSource = null;
                lst_PrintFile.ItemsSource = _print_files;
                txt_TotalInfo.Text = GetInvoiceSummaryInfo();
            }
            // The clear label is rebuilt even when the user answers No; with 3 items left it reads
            // "清除 （3）", and with none just "清除".
            lbl_ClearAllFile.Inlines.Clear();
            lbl_ClearAllFile.Inlines.Add("清除" + (_print_files.Count > 0 ? string.Format(" （{0}）", _print_files.Count) : ""));
        }

        /// <summary>
        /// 清除所有待打印文件项
        /// </summary>
        private void ClearAllFile_Click(object sender, RoutedEventArgs e)
        {
            if (_print_files.Count == 0)
            {
                return;
            }
            if (MessageBox.Show("删除所有待打印文件项？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                _print_files.Clear();
                lst_PrintFile.ItemsSource = null;
                lst_PrintFile.ItemsSource = _print_files;
                txt_TotalInfo.Text = GetInvoiceSummaryInfo();
            }
            lbl_ClearAllFile.Inlines.Clear();
            lbl_ClearAllFile.Inlines.Add("清除" + (_print_files.Count > 0 ? string.Format(" （{0}）", _print_files.Count) : ""));
        }

        /// <summary>
        /// 查验一个发票文件
        /// </summary>
        private async void FileItem_CheckClick(object sender, RoutedEventArgs e)
        {
            // A printer must be chosen and must have checks left; _SN_avalable_times is filled in
            // by UpdatePrinterCheckCountAsync.
            if (cbb_CloudPrinterSN.SelectedItem == null)
            {
                MessageBox.Show("请先选择一个用于查验的打印机！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Button button = sender as Button;
            PrintFileItem item = button.DataContext as PrintFileItem;
            if (item != null)
            {
                if (_SN_avalable_times <= 0)
                {
                    MessageBox.Show("当前打印机查验次数不足，请更换打印机或联系管理员！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // An invoice that has already passed is checked again only after the user
                // confirms.
                if (item.CheckInvoiceResult == CHECKINVOICERESULT.OK
                    && MessageBox.Show("当前发票已查验通过，是否重新查验？\r\n" + Path.GetFileName(item.FullPath), "确认", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
                {
                    return;
                }
                InvoiceCheckResult ret = await RPCApi.InvoiceCheckAsync(item.FullPath, _PrinterSN);
                // Only ProcessStatus 1 followed by InvoiceStatus 0 counts as success; any other
                // value shows ret.Message and leaves the item unchanged.
                if (ret.ProcessStatus != 1)
                {
                    MessageBox.Show(ret.Message, "查验失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (ret.InvoiceStatus != 0)
                {
                    MessageBox.Show("服务器返回：" + ret.Message, "查验结果", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // A missing amount is stored as 0, and after a success the remaining count is read
                // again from the server.
                item.CheckInvoiceValue = ret.Amount.GetValueOrDefault();
                item.CheckInvoiceResult = CHECKINVOICERESULT.OK;
                await UpdatePrinterCheckCountAsync();
                MessageBox.Show(string.Format("当前发票金额：{0}", ret.Amount), "查验成功", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 通过对话框添加发票文件
        /// </summary>
        private void btn_AddFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "选择发票文件",
                Filter = "发票文件（*.Pdf;*.Ofd）|*.pdf;*.ofd",
                RestoreDirectory = true,
                Multiselect = true
            };
            if (dialog.ShowDialog() == true)
            {
                foreach (string file in dialog.FileNames)
                {
                    // The dialog filter already limits the choice, but each extension is checked
                    // again before adding.
                    if (file.EndsWith(".pdf", StringComparison.CurrentCultureIgnoreCase) || file.EndsWith(".ofd", StringComparison.CurrentCultureIgnoreCase))
                    {
                        AddInvoiceFile(file);
                    }
                }
            }
        }

        /// <summary>
        /// 添加一个发票文件到待打印列表
        /// </summary>
        /// <param name="full_path"></param>
        private void AddInvoiceFile(string full_path)
        {
            // A path already in the list, compared ignoring case, is skipped without a message.
            if (_print_files.Any(f => f.FullPath.Equals(full_path, StringComparison.CurrentCultureIgnoreCase)))
            {
                return;
            }
            PrintFileItem item = new PrintFileItem(full_path) { FileName = Path.GetFileName(full_path) };
            int pages = 0;
            try
            {
                // Page images are extracted under the item's ID at Config.ImageDPI, and the return
                // value is taken as the page count. If extraction throws, the error is logged and
                // shown and the item is never added.
                pages = FormatConversion.ExtractAllPages(item.FullPath, item.ID, Config.ImageDPI);
            }
            catch (Exception ex)
            {
                Logger.Error("提取发票文件" + item.FullPath + "页面时出现异常：" + ex.Message);
                MessageBox.Show("提取发票文件页面时出现异常：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            item.TotalPage = pages;
            // For example, 2 pages gives "1-2", with no trailing semicolon.
            item.PrintRange = string.Format("1-{0}", pages);
            // ItemsSource is detached before Add and reattached after it, so the list shows the
            // new item. Index is set to the position the item is about to take.
            lst_PrintFile.ItemsSource = null;
            item.Index = _print_files.Count;
            _print_files.Add(item);
            lst_PrintFile.ItemsSource = _print_files;
            txt_TotalInfo.Text = GetInvoiceSummaryInfo();
            lbl_ClearAllFile.Inlines.Clear();
            lbl_ClearAllFile.Inlines.Add("清除" + (_print_files.Count > 0 ? string.Format(" （{0}）", _print_files.Count) : ""));
        }

        /// <summary>
        /// 全选或取消全选
        /// </summary>
        private void CheckClick_SelectAll(object sender, RoutedEventArgs e)
        {
            foreach (PrintFileItem item in _print_files)
            {
                item.Selected = chk_SelectAll.IsChecked == true;
            }
            txt_TotalInfo.Text = GetInvoiceSummaryInfo();
        }

        /// <summary>
        /// 获取已选择文件的汇总信息
        /// </summary>
        /// <returns></returns>
        private string GetInvoiceSummaryInfo()
        {
            int fileCount = 0;
            int pageCount = 0;
            foreach (PrintFileItem item in _print_files)
            {
                if (item.Selected)
                {
                    fileCount++;
                    pageCount += item.TotalPage;
                }
            }
            // Only selected items count. With two selected files of 2 and 3 pages the text is
            // "总计：2个文件，共5页"; with nothing selected it is empty.
            if (fileCount > 0 && pageCount > 0)
            {
                return string.Format("总计：{0}个文件，共{1}页", fileCount, pageCount);
            }
            return "";
        }

        /// <summary>
        /// 生成打印页面并发送打印任务
        /// </summary>
        private void PrintStart()
        {
            if (!Directory.Exists(Config.PrintPreviewFilePath))
            {
                Directory.CreateDirectory(Config.PrintPreviewFilePath);
            }
            PrintDialog dialog = new PrintDialog();
            PrintQueue queue = Config.GetPrintQueue();
            dialog.PrintQueue = queue;
            dialog.PrintTicket.PageMediaSize = Config.PrintSetting.PaperSize;
            dialog.PrintTicket.PageOrientation = Config.PrintSetting.LayoutOrientation;
            // A paper size without a width or height falls back to the dialog's printable area, in
            // WPF units of 1/96 inch.
            double width = Config.PrintSetting.PaperSize.Width ?? dialog.PrintableAreaWidth;
            double height = Config.PrintSetting.PaperSize.Height ?? dialog.PrintableAreaHeight;
            // A side of 500 or less is replaced from the paper name and orientation: A5 portrait
            // gives 559×793, A5 landscape 793×559, A4 portrait 793×1122, and any other case
            // 1122×793. These follow from 148×210 mm and 210×297 mm at 96 units per inch; for
            // example, 210 / 25.4 × 96 ≈ 793.
            if (width <= 500d || height <= 500d)
            {
                Logger.Warn(string.Format("打印驱动：{0}，纸张大小（{1}, {2}）不对，正在重新计算。", queue.Name, width, height));
                PageMediaSizeName? sizeName = Config.PrintSetting.PaperSize.PageMediaSizeName;
                if (sizeName == PageMediaSizeName.ISOA5 && Config.PrintSetting.LayoutOrientation == PageOrientation.Portrait)
                {
                    width = 559d;
                    height = 793d;
                }
                else if (sizeName == PageMediaSizeName.ISOA5 && Config.PrintSetting.LayoutOrientation == PageOrientation.Landscape)
                {
                    width = 793d;
                    height = 559d;
                }
                else if (sizeName == PageMediaSizeName.ISOA4 && Config.PrintSetting.LayoutOrientation == PageOrientation.Portrait)
                {
                    width = 793d;
                    height = 1122d;
                }
                else
                {
                    width = 1122d;
                    height = 793d;
                }
                dialog.PrintTicket.PageMediaSize = new PageMediaSize(sizeName.Value, width, height);
            }
            Trace.Assert(width > 500d && height > 500d, "打印页面宽高太小，请检查打印机驱动的纸张设置。");
            // PrintLayout.Instance is set up on the UI thread before the worker starts; the worker
            // and the completion callback then use the same instance and its PrintPages.
            PrintLayout.Instance.SetPrintDocumentAndSettings(_print_files, Config.PrintSetting, new Point(width, height));
            try
            {
                // The overlay stays up until the completion callback or the worker's error handler
                // hides it.
                Overlay.Visibility = Visibility.Visible;
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        Logger.Info("开始生成打印预览页面...");
                        // MakePrintPages reports each page through the first callback and finishes
                        // through the second. Both touch controls, so they go through
                        // Dispatcher.Invoke, which also holds the worker until the UI has run
                        // them.
                        PrintLayout.Instance.MakePrintPages((int step, int pageIndex) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                ProgressText.Text = string.Format("正在处理第 {0} 页图像数据...", pageIndex);
                                Logger.Info(string.Format("正在处理第 {0} 页图像数据...", pageIndex));
                            });
                        }, (int ret) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                Logger.Info("打印预览页面生成完成，正在生成打印任务。");
                                ProgressText.Text = "正在生成打印任务...";
                                try
                                {
                                    // The job id is kept in printing_doc_id for
                                    // OnPrintingStatusCheck, and polling every 3000 ms starts only
                                    // once the job exists.
                                    printing_doc_id = PrinterHelper.PrintImages(Config.PrinterName, Config.DM, Config.PrintSetting.PrintCopies, PrintLayout.Instance.PrintPages);
                                    Logger.Info(string.Format("已生成打印任务{0}", printing_doc_id));
                                    PrinterHelper.GetJobInfo(Config.PrinterName, printing_doc_id);
                                    _print_status_timer.Change(3000, 3000);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show("打印失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                Overlay.Visibility = Visibility.Collapsed;
                            });
                        });
                        Logger.Info("生成打印预览页面以及打印任务完成...");
                    }
                    catch (Exception ex)
                    {
                        // 后台线程的异常外层 try 接不到，在这里收起遮罩并提示
                        Dispatcher.Invoke(() =>
                        {
                            Overlay.Visibility = Visibility.Collapsed;
                            Logger.Fatal("生成打印预览页面出现异常：" + ex.Message);
                            MessageBox.Show("生成打印预览页面出现异常：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    }
                });
                // The worker runs in a single-threaded apartment, which WPF objects created on
                // that thread require.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception ex)
            {
                // This catch sees only failures to start the thread; errors inside it go to the
                // worker's own catch.
                Overlay.Visibility = Visibility.Collapsed;
                Logger.Fatal("生成打印预览页面出现异常：" + ex.Message);
                MessageBox.Show("生成打印预览页面出现异常：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 定时查询打印任务状态
        /// </summary>
        /// <param name="state"></param>
        private void OnPrintingStatusCheck(object state)
        {
            // System.Threading.Timer calls this on a thread-pool thread, so every control update
            // goes through Dispatcher.Invoke. Queried 1 keeps polling; any other value stops the
            // timer below.
            var info = PrinterHelper.GetJobInfo(Config.PrinterName, printing_doc_id);
            if (info.Queried == 1)
            {
                Dispatcher.Invoke(() =>
                {
                    int index = 0;
                    // PagesPrinted becomes a zero-based page, which is then mapped to an invoice
                    // position; with PagesPrinted 0 the uint cast wraps to uint.MaxValue.
                    int invoiceIndex = PrintLayout.Instance.GetInvoiceIndex((uint)(info.PagesPrinted - 1));
                    string progress = string.Format("{0}当前打印进度：{1}/{2}，", printing_doc_id, info.PagesPrinted, info.TotalPages) + string.Format("发票文件：{0}", invoiceIndex);
                    txt_TotalInfo.Text = progress;
                    Logger.Info(progress);
                    // index counts every item, selected or not, so it matches list positions. For
                    // example, invoiceIndex 2 marks selected items 0 and 1 as PrintEnd and item 2
                    // as Printing.
                    foreach (PrintFileItem item in _print_files)
                    {
                        if (item.Selected && index < invoiceIndex)
                        {
                            item.PrintJobStatus = PRINTJOB_STATUS.PrintEnd;
                        }
                        else if (item.Selected && index == invoiceIndex)
                        {
                            item.PrintJobStatus = PRINTJOB_STATUS.Printing;
                        }
                        index++;
                    }
                });
                return;
            }
            // The timer is stopped before the UI update, and every selected item is marked
            // PrintEnd whatever the job's outcome.
            _print_status_timer.Change(Timeout.Infinite, Timeout.Infinite);
            Dispatcher.Invoke(() =>
            {
                txt_TotalInfo.Text = "任务发送完成，请检查打印结果";
                Logger.Info(string.Format("打印任务发送完成：{0}，请用户检查打印结果", printing_doc_id));
                foreach (PrintFileItem item in _print_files)
                {
                    if (item.Selected)
                    {
                        item.PrintJobStatus = PRINTJOB_STATUS.PrintEnd;
                    }
                }
            });
        }

        private async void cbb_CloudPrinterSN_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            await UpdatePrinterCheckCountAsync();
        }

        /// <summary>
        /// 更新当前选择的打印机的可用查验次数
        /// </summary>
        /// <returns></returns>
        private async Task UpdatePrinterCheckCountAsync()
        {
            // With no valid selection a prompt is shown and the method returns, leaving _PrinterSN
            // and _SN_avalable_times as they were.
            if (cbb_CloudPrinterSN.SelectedIndex < 0 || cbb_CloudPrinterSN.SelectedIndex >= _PrinterSN_list.Count)
            {
                txt_SNAvalableTimes.Text = "请选择打印机";
                return;
            }
            // _PrinterSN switches at once, before the count arrives, so later checks go to the
            // newly chosen printer.
            _PrinterSN = _PrinterSN_list[cbb_CloudPrinterSN.SelectedIndex].PrinterSN;
            txt_SNAvalableTimes.Text = "正在获取可用查验次数";
            try
            {
                _SN_avalable_times = await RPCApi.GetCheckCount(_PrinterSN);
                // A negative count is the failure value. Because it is stored in
                // _SN_avalable_times, check clicks are refused until a later refresh succeeds.
                if (_SN_avalable_times < 0)
                {
                    txt_SNAvalableTimes.Text = "获取查验次数失败！";
                    return;
                }
                txt_SNAvalableTimes.Text = string.Format("可用查验次数：{0}", _SN_avalable_times);
            }
            catch (Exception ex)
            {
                // On an exception the previous count stays in _SN_avalable_times.
                Logger.Error("获取打印机" + _PrinterSN + "的可用查验次数出现异常：" + ex.Message);
                txt_SNAvalableTimes.Text = "获取可用查验次数失败！";
            }
        }
    }
}
