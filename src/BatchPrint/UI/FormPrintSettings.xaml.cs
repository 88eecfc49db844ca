/*
 * Previews and prints a batch of selected invoice files. The constructor keeps only selected items
 * with at least one copy, lists local A4-capable printers, and restores the saved paper,
 * orientation, layout, copies and middle-line choices from Config before it hooks the change
 * events. Window load, each settings change and the print button all go through
 * CreatePrintPreview. That method copies the controls into _printSettings, hands the files and
 * page size to the PrintLayout singleton and renders the pages on a background STA thread. When
 * rendering finishes on the UI thread, the page images fill the thumbnail list and, if
 * _printWhenPreviewReady is set, the pages are printed with Config.PrinterName and Config.DM.
 */
using BatchPrint.Base;
using BatchPrint.Models;
using BatchPrint.Serivces;
using Helper.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BatchPrint.UI
{
    /// <summary>
    /// Interaction logic for FormPrintSettings.xaml
    /// </summary>
    public partial class FormPrintSettings : HandyControl.Controls.Window
    {
        /// <summary>
        /// Reused for every preview; ApplyPrintSettings overwrites its fields from the controls
        /// each time, and saving assigns it to Config.PrintSetting.
        /// </summary>
        private PrintSetting _printSettings = new PrintSetting();
        private List<Image> _image_list = new List<Image>();
        /// <summary>
        /// Holds only the entries that will be printed; it is handed to PrintLayout on every
        /// preview.
        /// </summary>
        private List<PrintFileItem> _print_files;

        public FormPrintSettings(List<PrintFileItem> print_files)
        {
            InitializeComponent();

            Logger.Debug("打开打印预览窗口，加载打印文件");
            _print_files = new List<PrintFileItem>();

            // The preview folder is created before any preview is generated; Window_Closed deletes
            // it together with its contents.
            if (!System.IO.Directory.Exists(Config.PrintPreviewFilePath)) System.IO.Directory.CreateDirectory(Config.PrintPreviewFilePath);

            int count = 0;
            double totalValue = 0;

            // The count includes every selected item with copies, but the total adds only values
            // whose check result is OK: three such items, two of them OK at 100 and 50.5, show 3
            // notes and a total of 150.5.
            foreach (PrintFileItem item in print_files)
            {
                if (item.Selected && item.PrintCopies > 0)
                {
                    _print_files.Add(item);
                    count++;
                    if (item.CheckInvoiceResult == CHECKINVOICERESULT.OK) totalValue += item.CheckInvoiceValue;
                }
            }

            // Until the first preview finishes, the thumbnail list shows these file items;
            // LoadImages later replaces this source with page bitmaps.
            lst_InvoiceThumbnail.ItemsSource = _print_files;

            if (_print_files.Count > 0) lst_InvoiceThumbnail.SelectedIndex = 0;

            lbl_InvoiceSummary.Text = $"共{count}张票据，合计：￥{totalValue}";

            using (LocalPrintServer localPrintServer = new LocalPrintServer())
            {
                // Only local queues that PrinterHelper reports as A4-capable are offered, and
                // printers are identified by FullName throughout.
                var printQueues = localPrintServer.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local }).Where(q => PrinterHelper.SupportsA4(q.FullName)).ToList();
                cbb_PrinterList.ItemsSource = printQueues.Select(q => q.FullName).ToList();

                string selectedPrinterName = Config.PrinterName;
                // The saved printer is kept only if it is still in the filtered list; otherwise
                // the system default is used when it supports A4, else the first listed queue, or
                // null when none qualify.
                if (string.IsNullOrEmpty(selectedPrinterName) || !printQueues.Any(q => q.FullName == selectedPrinterName))
                {
                    PrintQueue defaultPrinter = localPrintServer.DefaultPrintQueue;
                    if (defaultPrinter != null && PrinterHelper.SupportsA4(defaultPrinter.FullName))
                    {
                        selectedPrinterName = defaultPrinter.FullName;
                    }
                    else
                    {
                        selectedPrinterName = printQueues.FirstOrDefault()?.FullName;
                    }
                }
                cbb_PrinterList.SelectedItem = selectedPrinterName;
            }

            cbb_PaperName.Items.Clear();
            cbb_PaperName.Items.Add("A4");
            cbb_PaperName.Items.Add("A5");

            // A saved copy count of zero or less falls back to 1.
            num_PrintCopies.Value = Config.PrintSetting.PrintCopies > 0 ? Config.PrintSetting.PrintCopies : 1;

            // Any saved size other than A4 or A5 leaves the combo box without a selection.
            switch (Config.PrintSetting.PaperSize.PageMediaSizeName)
            {
                case PageMediaSizeName.ISOA4:
                    cbb_PaperName.SelectedIndex = 0;
                    break;

                case PageMediaSizeName.ISOA5:
                    cbb_PaperName.SelectedIndex = 1;
                    break;
            }

            if (Config.PrintSetting.LayoutOrientation == PageOrientation.Portrait)
                btn_PaperDir_P.IsChecked = true;
            else
                btn_PaperDir_L.IsChecked = true;

            // If the saved method is none of these three, no layout button is checked, and
            // ApplyPrintSettings then treats that as AlignCenter.
            if (Config.PrintSetting.LayoutMethod == PageLayoutMethod.AlignCenter)
                btn_LayoutMethod01.IsChecked = true;
            else if (Config.PrintSetting.LayoutMethod == PageLayoutMethod.Outrank)
                btn_LayoutMethod02.IsChecked = true;
            else if (Config.PrintSetting.LayoutMethod == PageLayoutMethod.Average2)
                btn_LayoutMethod03.IsChecked = true;

            chkbox_Boundary.IsChecked = Config.PrintSetting.MiddleLine;
            
            // Handlers are attached only after the controls hold their restored values, so
            // restoring them starts no previews; the first preview comes from Window_Loaded.
            cbb_PaperName.SelectionChanged += cbbPaperName_SelectionChanged;
            btn_PaperDir_P.Checked += OnPrintSettingChanged;
            btn_PaperDir_L.Checked += OnPrintSettingChanged;
            btn_LayoutMethod01.Checked += OnPrintSettingChanged;
            btn_LayoutMethod02.Checked += OnPrintSettingChanged;
            btn_LayoutMethod03.Checked += OnPrintSettingChanged;
            chkbox_Boundary.Checked += OnPrintSettingChanged;
            chkbox_Boundary.Unchecked += OnPrintSettingChanged;

            Logger.Debug("打印预览窗口已初始化完成。");
        }

        /// <summary>
        /// Walks the visual tree recursively and collapses each ToolBar it finds; it does not
        /// descend into a ToolBar it has hidden, and a null parent ends the walk.
        /// </summary>
        private void HideToolBar(DependencyObject parent)
        {
            if (parent == null)
            {
                return;
            }

            int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                ToolBar tb = child as ToolBar;

                if (tb != null)
                {
                    tb.Visibility = Visibility.Collapsed;
                }
                else
                {
                    HideToolBar(child);
                }
            }
        }

        /// <summary>
        /// 页码变化事件
        /// </summary>
        /// <param name="sender">事件的发送者</param>
        /// <param name="e">包含事件数据的</param>

        private void _OnPageNumberChanged(object sender, EventArgs e)
        {
        }

        private void ButtonClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Runs a collection and waits for finalizers before the delete, so unreferenced
            // objects that may still hold preview files are finalized first.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Logger.Info("关闭打印预览窗口，清理临时文件。");

            // 清理临时文件
            try
            {
                // Deletes the whole preview folder recursively; any failure, such as a file still
                // in use, is ignored.
                System.IO.Directory.Delete(Config.PrintPreviewFilePath, true);
            }
            catch { }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Produces the first preview once the window is shown, since the constructor does not
            // start one.
            CreatePrintPreview();
        }

        private void OnItemChanged_LayoutMethod(object sender, SelectionChangedEventArgs e)
        {
        }

        private void OnPrintSettingChanged(object sender, RoutedEventArgs e)
        {
            CreatePrintPreview();
        }

        private void cbbPaperName_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CreatePrintPreview();
        }

        private void PagePrev_Click(object sender, RoutedEventArgs e)
        {
            // Changing SelectedIndex raises ThumbnailList_SelectionChanged, which shows that page;
            // the check stops at the first item.
            if (lst_InvoiceThumbnail.SelectedIndex > 0) lst_InvoiceThumbnail.SelectedIndex--;
        }

        private void PageNext_Click(object sender, RoutedEventArgs e)
        {
            // Stops at the last item so the index never runs past the list.
            if (lst_InvoiceThumbnail.SelectedIndex < lst_InvoiceThumbnail.Items.Count - 1) lst_InvoiceThumbnail.SelectedIndex++;
        }

        private void ButtonOpenPrintDriverProperty_OnClick(object sender, RoutedEventArgs e)
        {
            Logger.Info("即将打开打印机属性对话框，获取用户设置。");
            // The window handle lets PrinterHelper parent the driver dialog to this window.
            var hwnd = new WindowInteropHelper(this).Handle;
            int pageType = cbb_PaperName.SelectedIndex;
            // GetPrinterDM takes 0 for portrait and 1 for landscape; an unset toggle counts as
            // portrait.
            int orientation = (btn_PaperDir_P.IsChecked ?? true) ? 0 : 1;

            byte[] dm = new byte[] { };

            // A saved device mode is reused only when it belongs to the printer now selected; for
            // any other printer an empty array is passed.
            if (Config.DM != null && cbb_PrinterList.Text == Config.PrinterName)
                dm = Config.DM;
            dm = PrinterHelper.GetPrinterDM(cbb_PrinterList.Text, dm, pageType, orientation, hwnd, true);

            // A null result means the user cancelled the driver dialog, and nothing is stored.
            if (dm != null)
            {
                // 判断纸张类型
                var (paperName, paperCode, orientName, orient) = PrinterHelper.ParseDevMode(dm);

                // Only paper codes 9 and 11 are kept, mapped below to the A4 and A5 entries; any
                // other code is requested again as A4. ParseDevMode reports portrait as orient 1
                // while GetPrinterDM expects 0, so orient 1 is passed as 0 and anything else as 1.
                if (paperCode != 9 && paperCode != 11)
                {
                    Logger.Warn($"用户选择了非标准纸张，当前代码：{paperCode}，名称：{paperName}，改回默认纸张A4。");
                    // 改回默认A4
                    dm = PrinterHelper.GetPrinterDM(cbb_PrinterList.Text, dm, 0, orient == 1 ? 0 : 1, hwnd, false);
                    (paperName, paperCode, orientName, orient) = PrinterHelper.ParseDevMode(dm);
                }

                // Name and device mode are stored together so the pairing check above can match
                // them later.
                Config.PrinterName = cbb_PrinterList.Text;
                Config.DM = dm;

                cbb_PaperName.SelectedIndex = paperCode == 9 ? 0 : (paperCode == 11 ? 1 : 0);
                // Changing these toggles, or the paper index above, raises their change handlers,
                // so a changed value regenerates the preview.
                btn_PaperDir_P.IsChecked = orient == 1;
                btn_PaperDir_L.IsChecked = orient != 1;

                Logger.Info($"用户已更新打印机属性设置，纸张：{paperCode}={paperName}，排版方向：{orient}={orientName}。");
            }
            else
                Logger.Info("用户取消了打印机属性设置。");
        }

        /// <summary>
        /// Copies the current control state into _printSettings; with SaveGlobalSettings true it
        /// also stores the settings in Config and refreshes the saved printer name and device mode.
        /// </summary>
        private void ApplyPrintSettings(bool SaveGlobalSettings)
        {
            Logger.Info("正在应用打印设置。");
            _printSettings.LayoutOrientation = (btn_PaperDir_P.IsChecked ?? true) ? PageOrientation.Portrait : PageOrientation.Landscape;
            // Index 0 maps to A4 and any other index, including -1 for no selection, maps to A5. A
            // PageMediaSize built from a name alone has null Width and Height, which
            // CreatePrintPreview relies on.
            _printSettings.PaperSize = new PageMediaSize(cbb_PaperName.SelectedIndex == 0 ? PageMediaSizeName.ISOA4 : PageMediaSizeName.ISOA5);

            // With no layout button checked, the method falls back to AlignCenter.
            if (btn_LayoutMethod02.IsChecked == true)
            {
                _printSettings.LayoutMethod = PageLayoutMethod.Outrank;
            }
            else if (btn_LayoutMethod03.IsChecked == true)
            {
                _printSettings.LayoutMethod = PageLayoutMethod.Average2;
            }
            else
            {
                _printSettings.LayoutMethod = PageLayoutMethod.AlignCenter;
            }

            _printSettings.MiddleLine = chkbox_Boundary.IsChecked == true;
            // The numeric control's value is truncated to a whole number of copies.
            _printSettings.PrintCopies = (int)num_PrintCopies.Value;

            if (SaveGlobalSettings)
            {
                Config.PrintSetting = _printSettings;

                var hwnd = new WindowInteropHelper(this).Handle;
                int pageType = cbb_PaperName.SelectedIndex;
                int orientation = (btn_PaperDir_P.IsChecked ?? true) ? 0 : 1;

                byte[] dm = new byte[] { };

                // Same pairing rule as the driver dialog: the saved device mode is the starting
                // point only for the same printer.
                if (Config.DM != null && cbb_PrinterList.Text == Config.PrinterName)
                    dm = Config.DM;

                Config.PrinterName = cbb_PrinterList.Text;
                // The device mode is rebuilt from the chosen paper index and orientation without
                // showing the driver dialog.
                Config.DM = PrinterHelper.GetPrinterDM(cbb_PrinterList.Text, dm, pageType, orientation, hwnd, false);

                Logger.Info($"已获取打印机 {Config.PrinterName} 的设置。");
            }
        }

        /// <summary>
        /// Refreshes the settings without saving them, works out the page width and height,
        /// configures PrintLayout and renders the pages off the UI thread; each call starts a new
        /// thread. Errors before the thread starts are reported here and cancel a pending print.
        /// </summary>
        private void CreatePrintPreview()
        {
            // 生成打印预览
            try
            {
                Logger.Info("准备生成打印预览页面...");

                ApplyPrintSettings(false);

                PrintDialog pd = new();
                PrintQueue pq = Config.GetPrintQueue();
                pd.PrintQueue = pq;
                // Orientation and size go on the ticket before the printable area is read, so the
                // width and height reflect the chosen paper and direction.
                pd.PrintTicket.PageOrientation = _printSettings.LayoutOrientation;
                pd.PrintTicket.PageMediaSize = _printSettings.PaperSize;

                // A size created from a name alone has null Width and Height, so these values
                // normally come from the queue's printable area.
                double w = _printSettings.PaperSize.Width ?? pd.PrintableAreaWidth;
                double h = _printSettings.PaperSize.Height ?? pd.PrintableAreaHeight;

                // When a driver reports 500 or less for either side, fixed width and height pairs
                // are used instead, with the two numbers swapped between portrait and landscape,
                // and the ticket gets that explicit size.
                if (w <= 500 || h <= 500)
                {
                    Logger.Warn($"打印驱动：{pq.Name}，纸张大小（{w}, {h}）不对，正在重新计算。");

                    // 纸张太小，算出来不对，这时候可以获取pt
                    if (_printSettings.PaperSize.PageMediaSizeName == PageMediaSizeName.ISOA5 && _printSettings.LayoutOrientation == PageOrientation.Portrait)
                    {
                        // 竖直方向A5
                        w = 559;
                        h = 793;
                    }
                    else if (_printSettings.PaperSize.PageMediaSizeName == PageMediaSizeName.ISOA5 && _printSettings.LayoutOrientation == PageOrientation.Landscape)
                    {
                        // 水平方向A5
                        w = 793;
                        h = 559;
                    }
                    else if (_printSettings.PaperSize.PageMediaSizeName == PageMediaSizeName.ISOA4 && _printSettings.LayoutOrientation == PageOrientation.Portrait)
                    {
                        // 竖直方向A4
                        w = 793;
                        h = 1122;
                    }
                    else
                    {
                        // 水平方向A4
                        w = 1122;
                        h = 793;
                    }

                    pd.PrintTicket.PageMediaSize = new PageMediaSize((PageMediaSizeName)_printSettings.PaperSize.PageMediaSizeName, w, h);
                }

                if (w <= 500 || h <= 500)
                {
                    Logger.Error("打印页面宽高太小，请检查打印机驱动的纸张设置。");
                    _printWhenPreviewReady = false;
                    System.Windows.MessageBox.Show("打印页面宽高太小，请检查打印机驱动的纸张设置。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                Trace.Assert(w > 500 && h > 500, "打印页面宽高太小，请检查打印机驱动的纸张设置。");

                // The shared PrintLayout instance gets the files, the settings and the page size
                // as a point whose X is the width and Y the height.
                PrintLayout.Instance.SetPrintDocumentAndSettings(_print_files, _printSettings, new Point(w, h));

                // Rendering runs on its own thread so the window stays responsive; the callbacks
                // use Dispatcher.Invoke because the labels and lists belong to the UI thread.
                System.Threading.Thread thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        Logger.Info("开始生成打印预览页面...");
                        PrintLayout.Instance.MakePrintPages((step, pageIndex) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                lbl_WorkStatus.Content = $"正在处理第 {pageIndex} 页...";
                                Logger.Info($"正在处理第 {pageIndex} 页...");
                            });
                        }, (ret) =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                lbl_WorkStatus.Content = "预览生成完成。";
                                Logger.Info("打印预览页面生成完成。");
                                // LoadImages switches the thumbnails to page images, and setting
                                // SelectedIndex to 0 afterwards shows the first page in the main
                                // view.
                                LoadImages();
                                lst_InvoiceThumbnail.SelectedIndex = 0;
                                if (_printWhenPreviewReady)
                                {
                                    // The flag is cleared before printing, so previews started
                                    // later by settings changes do not print again, even if this
                                    // print throws.
                                    _printWhenPreviewReady = false;
                                    try
                                    {
                                        // Prints the rendered page files with the saved printer
                                        // name and device mode; this callback runs on the UI
                                        // thread, so it runs only after ButtonPrint_OnClick has
                                        // stored them.
                                        int job_id = PrinterHelper.PrintImages(Config.PrinterName, Config.DM, _printSettings.PrintCopies, PrintLayout.Instance.PrintPages);
                                        lbl_WorkStatus.Content = $"已生成打印任务{job_id}";
                                    }
                                    catch (Exception ex)
                                    {
                                        System.Windows.MessageBox.Show("打印失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }
                                }

                                Logger.Info("已创建打印文档并关联预览界面");
                            });
                        });
                        Logger.Info("生成打印预览页面完成...");
                    }
                    catch (Exception ex)
                    {
                        // 后台线程的异常外层 try 接不到，在这里提示，且不再打印
                        Dispatcher.Invoke(() =>
                        {
                            // Exceptions on this thread are caught here, not by the outer try; the
                            // report and the flag reset are marshalled to the UI thread.
                            Logger.Error("生成打印预览页面失败：" + ex.Message);
                            _printWhenPreviewReady = false;
                            System.Windows.MessageBox.Show("生成打印预览页面失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    }
                });
                // The apartment state must be set before Start; STA is the apartment WPF requires
                // on threads that create its objects.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
            }
            catch(Exception ex)
            {
                // Catches failures up to starting the thread, such as getting the print queue or
                // setting up the ticket.
                Logger.Error("生成打印预览页面失败：" + ex.Message);
                _printWhenPreviewReady = false;
                System.Windows.MessageBox.Show("生成打印预览页面失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ButtonSavePrintSettings_OnClick(object sender, RoutedEventArgs e)
        {
            // Saves the settings to Config, then closes the window; closing deletes the preview
            // folder.
            ApplyPrintSettings(true);
            Close();
        }

        private void ButtonPrint_OnClick(object sender, RoutedEventArgs e)
        {
            // 预览页在后台线程生成，生成完成后按保存的打印机设置打印这些页面；生成失败时不打印。
            _printWhenPreviewReady = true;
            // CreatePrintPreview returns as soon as its thread starts, so the rest of this handler
            // runs before any printing happens.
            CreatePrintPreview();

            PrintDialog pd = new();
            using LocalPrintServer printServer = new LocalPrintServer();
            using PrintQueue pq = printServer.GetPrintQueue(cbb_PrinterList.Text);
            pd.PrintQueue = pq;
            pd.PrintTicket.PageMediaSize = _printSettings.PaperSize;
            pd.PrintTicket.PageOrientation = _printSettings.LayoutOrientation;
            // Stores the printer name, device mode and settings in Config, where the completion
            // callback reads them when it prints.
            ApplyPrintSettings(true);

            Logger.Info("已发起打印任务。");
        }

        private List<string> _imagePaths = new List<string>();
        private bool _printWhenPreviewReady;
        /// <summary>
        /// Zoom factor of the main image; the wheel handler keeps it between MinScale and MaxScale.
        /// </summary>
        private double _currentScale = 0.15;

        /// <summary>
        /// Rebuilds _imagePaths from PrintLayout.PrintPages and replaces the thumbnail source with
        /// decoded bitmaps in the same order.
        /// </summary>
        private void LoadImages()
        {
            Logger.Trace("正在加载缩略图");
            _imagePaths.Clear();
            foreach (var path in PrintLayout.Instance.PrintPages)
            {
                _imagePaths.Add(path);
            }

            List<BitmapImage> images = new List<BitmapImage>();

            foreach (var path in _imagePaths)
            {
                BitmapImage bimg = new BitmapImage();
                try
                {
                    // The file is copied into memory and closed at once, and FileShare.ReadWrite
                    // lets it open while others hold it, so the bitmap keeps no lock on the
                    // preview file.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        var memoryStream = new MemoryStream();
                        stream.CopyTo(memoryStream);
                        memoryStream.Position = 0; // 重置内存流位置

                        bimg.BeginInit();
                        bimg.StreamSource = memoryStream;
                        // Thumbnails are decoded at the list's current width; a width of 0 leaves
                        // decoding at the image's own size.
                        bimg.DecodePixelWidth = (int)lst_InvoiceThumbnail.ActualWidth;
                        bimg.CacheOption = BitmapCacheOption.OnLoad; // 立即读取并缓存
                        bimg.EndInit();
                        bimg.Freeze(); // 使其可在其他线程使用
                    }
                    images.Add(bimg);
                }
                catch (Exception ex)
                {
                    // A page that fails to load is logged and left out of the thumbnails.
                    Logger.Error($"加载缩略图失败：{path}\n{ex.Message}");
                }
            }

            lst_InvoiceThumbnail.ItemsSource = images;
        }

        private void ThumbnailList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Covers -1 when nothing is selected, and the time before LoadImages fills _imagePaths
            // while the list still shows file items. The second of five pages reads 2/5.
            if (lst_InvoiceThumbnail.SelectedIndex >= 0 && _imagePaths.Count > lst_InvoiceThumbnail.SelectedIndex)
            {
                var imgPath = _imagePaths[lst_InvoiceThumbnail.SelectedIndex];
                txtBox_PageIndex.Text = $"{lst_InvoiceThumbnail.SelectedIndex + 1}/{_imagePaths.Count}";
                Logger.Trace("正在加载页面图片：" + imgPath);

                var img = PrintLayout.LoadBitmapImageFromPath(imgPath);
                if (img != null)
                {
                    MainImage.Source = img;
                    // Applies the current zoom to the newly shown page.
                    UpdateImageTransform();
                }
            }
        }

        private void ImageScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (MainImage.Source == null) return;

            // Each wheel event moves the zoom by one ScaleStep, whatever the size of Delta: from
            // 0.15, two steps up give 0.25, and at 1 further steps stay at 1.
            double delta = e.Delta > 0 ? ScaleStep : -ScaleStep;
            _currentScale += delta;

            // 限制缩放范围
            _currentScale = Math.Max(MinScale, Math.Min(MaxScale, _currentScale));
            UpdateImageTransform();

            // Marking the event handled stops the ScrollViewer from also scrolling on this wheel
            // movement.
            e.Handled = true;
        }

        private void UpdateImageTransform()
        {
            // A LayoutTransform, unlike a RenderTransform, feeds the scaled size into layout, so
            // the ScrollViewer's extent and scroll bars follow the zoom.
            var transform = new ScaleTransform(_currentScale, _currentScale);
            MainImage.LayoutTransform = transform;
        }

        private const double ScaleStep = 0.05;
        private const double MinScale = 0.1;
        private const double MaxScale = 1;
        private bool _isDragging;
        private Point _lastMousePosition;
        private void MainImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (MainImage.Source == null) return;

            _isDragging = true;
            // Positions are measured against the ScrollViewer, not the image, because the image
            // moves as the content scrolls, which would cancel out the measured motion.
            _lastMousePosition = e.GetPosition(ImageScrollViewer);
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving at the image when
            // the pointer leaves it.
            MainImage.CaptureMouse();
            Cursor = Cursors.ScrollAll; // 改变鼠标光标
            e.Handled = true;
        }

        private void MainImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging)
            {
                _isDragging = false;
                // Releasing the capture returns mouse events to whatever control is under the
                // pointer.
                MainImage.ReleaseMouseCapture();
                Cursor = Cursors.Arrow;
                e.Handled = true;
            }
        }

        private void MainImage_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDragging) return;

            var currentPosition = e.GetPosition(ImageScrollViewer);
            // Content follows the pointer: moving 20 right and 10 down lowers the horizontal and
            // vertical offsets by 20 and 10.
            var offset = new Point(currentPosition.X - _lastMousePosition.X,
                                  currentPosition.Y - _lastMousePosition.Y);

            // 计算新偏移量
            double newHorizontalOffset = ImageScrollViewer.HorizontalOffset - offset.X;
            double newVerticalOffset = ImageScrollViewer.VerticalOffset - offset.Y;

            // 强制起点不小于0
            newHorizontalOffset = Math.Max(0, newHorizontalOffset);
            newVerticalOffset = Math.Max(0, newVerticalOffset);

            // 应用滚动
            ImageScrollViewer.ScrollToHorizontalOffset(newHorizontalOffset);
            // The ScrollViewer itself limits offsets at the upper end to its scrollable extent.
            ImageScrollViewer.ScrollToVerticalOffset(newVerticalOffset);

            // Storing the position makes each move apply only the change since the previous event.
            _lastMousePosition = currentPosition;
            e.Handled = true;
        }

        private void btnTestClick(object sender, RoutedEventArgs e)
        {
        }
    }

}
