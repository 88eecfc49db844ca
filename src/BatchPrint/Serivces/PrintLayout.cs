/*
 * Lays out scanned invoice page images onto printable sheets and renders each sheet to a PNG
 * preview file. SetPrintDocumentAndSettings must run first: it stores the settings, expands each
 * selected file's copies and page range into one ordered list of invoice pages, and derives the
 * sheet count and pixel size. MakePrintPages then walks the sheets, takes one or two images per
 * sheet from that list, draws them with any check stamp and saves the result. The two lookups
 * translate between a file's position and a print page by repeating the same range expansion over
 * the stored file list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BatchPrint.Base;
using BatchPrint.Models;
using Helper.Common;

namespace BatchPrint.Serivces
{
    class PrintLayout
        : IDisposable
    {
        #region 单例模式
        /// <summary>
        /// The constructor stays public, so Instance is the shared object only by convention; each
        /// new PrintLayout has its own lists.
        /// </summary>
        public PrintLayout() { }
        static readonly PrintLayout _instance = new PrintLayout();
        public static PrintLayout Instance { get => _instance; }
        #endregion

        /// <summary>
        /// Null until SetPrintDocumentAndSettings runs; the lookups dereference it with ! and rely
        /// on that call having come first.
        /// </summary>
        PrintSetting? _print_settings = null;
        /// <summary>
        /// Every file passed in, selected or not, in the caller's order, so a file's position here
        /// matches the index used by the lookups.
        /// </summary>
        List<PrintFileItem> _print_files = new List<PrintFileItem>();
        /// <summary>
        /// One entry per printed invoice page in print order, with each copy of a file repeated in
        /// full.
        /// </summary>
        List<InvoicePageInfo> _invoice_pages = new List<InvoicePageInfo>();

        /// <summary>
        /// Page size as given by the caller, in 96-per-inch units.
        /// </summary>
        Point _printable_size;
        /// <summary>
        /// The same size in pixels at Config.ImageDPI; all drawing coordinates and the rendered
        /// bitmap use this size.
        /// </summary>
        Point _page_image_size;
        /// <summary>
        /// Number of output sheets: the invoice page count, or half of it rounded up when two pages
        /// share a sheet.
        /// </summary>
        int _total_pages;

        /// <summary>
        /// Multiplied by Config.ImageDPI, this places each stamp 1.5 inches left of its invoice
        /// image's right edge in page pixels.
        /// </summary>
        private const double StampRightOffsetMultiplier = 1.5;

        List<string> _print_pages = new List<string>();
        /// <summary>
        /// Paths of the saved preview PNGs in sheet order; cleared by SetPrintDocumentAndSettings
        /// and Dispose but not by MakePrintPages, so a second run without a new setup appends to
        /// the old list.
        /// </summary>
        public List<string> PrintPages => _print_pages;

        FlowDocument? _print_document = null;
        public FlowDocument? PrintDocument => _print_document;

        #region IDisposable Support
        private bool _disposed = false; // 要检测冗余调用

        /// <summary>
        /// 释放打印布局相关资源。
        /// </summary>
        public void Dispose()
        {
            // A second call returns at once; other methods still work after disposal and refill
            // the cleared lists.
            if (_disposed)
            {
                return;
            }
            _print_pages?.Clear();
            _invoice_pages?.Clear();
            _print_document = null;
            _disposed = true;
        }
        #endregion

        #region  页面版式

        /// <summary>
        /// 发票条码模式：贴图、贴边模式
        /// </summary>
        public void SetPrintDocumentAndSettings(
            List<PrintFileItem> print_files
            , PrintSetting printSettings
            , Point point)
        {
            // Checked before any state changes, so a rejected call leaves the previous layout
            // intact.
            if (printSettings == null)
            {
                throw new InvalidOperationException("打印设置未初始化。");
            }
            _print_settings = printSettings;
            _print_files.Clear();
            _invoice_pages.Clear();
            // All files are kept, but only selected ones with at least one copy contribute pages.
            foreach (var file in print_files)
            {
                _print_files.Add(file);
                if (file.Selected && file.PrintCopies > 0)
                {
                    for (int i = 0; i < file.PrintCopies; i++)
                    {
                        int start_index = 0;
                        int end_index = file.TotalPage - 1;
                        // PrintRange is a 1-based inclusive "start-end" pair; text that does not
                        // split into exactly two parts prints the whole file.
                        string[] range_list = file.PrintRange.Split('-');
                        if (range_list.Length == 2
                            && int.TryParse(range_list[0], out start_index)
                            && int.TryParse(range_list[1], out end_index))
                        {
                            // An end outside 1..TotalPage falls back to the last page and a start
                            // outside 1..end falls back to the first; for a 5-page file "2-4"
                            // gives 0-based pages 1 to 3 and "0-9" gives 0 to 4.
                            if (end_index >= 1 && end_index <= file.TotalPage)
                            {
                                --end_index;
                            }
                            else
                            {
                                end_index = file.TotalPage - 1;
                            }
                            if (start_index >= 1 && start_index <= end_index)
                            {
                                --start_index;
                            }
                            else
                            {
                                start_index = 0;
                            }
                        }
                        for (int j = start_index; j <= end_index; j++)
                        {
                            // j is 0-based, so each page image must already exist at that path or
                            // MakePrintPages throws when it reaches the page.
                            _invoice_pages.Add(new InvoicePageInfo
                            {
                                CheckInvoiceResult = file.CheckInvoiceResult,
                                PageFile = $"{Config.InvoicePageFilePath}/{file.ID}/{j}.png",
                            });
                        }
                    }
                }
            }
            _total_pages = _invoice_pages.Count;
            _print_pages.Clear();
            if (_print_settings.LayoutMethod == PageLayoutMethod.Average2)
            {
                // Two invoice pages share a sheet, so 5 pages need 3 sheets, the last with an
                // empty second half.
                _total_pages = (int)Math.Ceiling(_total_pages / 2.0);
            }
            _printable_size.X = point.X;
            _printable_size.Y = point.Y;
            // Converts 96-per-inch units to pixels at Config.ImageDPI; for example, a width of 800
            // at 300 DPI becomes 2500 pixels.
            _page_image_size.X = (point.X) * Config.ImageDPI / 96;
            _page_image_size.Y = (point.Y) * Config.ImageDPI / 96;
        }

        #region 页码查找

        /// <summary>
        /// 通过发票文件序号，查找该文件对应的打印页码
        /// </summary>
        /// <param name="invoice_index">当前打印文件中的发票页</param>
        /// <returns>打印时的页码，找不到返回-1</returns>
        public int GetPrintPageIndex(uint invoice_index)
        {
            // file_id tracks the position in _print_files and printing_index the number of invoice
            // pages before the current file.
            uint file_id = 0;
            uint printing_index = 0;
            foreach (var file in _print_files)
            {
                if (file.Selected && file.PrintCopies > 0)
                {
                    // Answers before adding this file's own pages, so printing_index is the
                    // 0-based position of its first invoice page.
                    if (file_id == invoice_index)
                    {
                        // The result is a 1-based sheet number: with two pages per sheet, a
                        // first-page position of 0 or 1 gives 1 and 2 or 3 gives 2; otherwise
                        // position 4 gives 5.
                        if (_print_settings!.LayoutMethod == PageLayoutMethod.Average2)
                        {
                            if (printing_index % 2 == 1)
                            {
                                printing_index = (printing_index + 1) / 2;
                                return (int)printing_index;
                            }
                            printing_index = (printing_index + 1) / 2;
                        }
                        return (int)(++printing_index);
                    }
                    // Repeats the range expansion of SetPrintDocumentAndSettings so the count
                    // matches _invoice_pages exactly; the two must change together.
                    for (int i = 0; i < file.PrintCopies; i++)
                    {
                        int start_index = 0;
                        int end_index = file.TotalPage - 1;
                        string[] range_list = file.PrintRange.Split('-');
                        if (range_list.Length == 2
                            && int.TryParse(range_list[0], out start_index)
                            && int.TryParse(range_list[1], out end_index))
                        {
                            if (end_index >= 1 && end_index <= file.TotalPage)
                            {
                                --end_index;
                            }
                            else
                            {
                                end_index = file.TotalPage - 1;
                            }
                            if (start_index >= 1 && start_index <= end_index)
                            {
                                --start_index;
                            }
                            else
                            {
                                start_index = 0;
                            }
                        }
                        for (int j = start_index; j <= end_index; j++)
                        {
                            printing_index++;
                        }
                    }
                }
                else
                {
                    // A target file that is not selected or has no copies has no print page.
                    if (file_id == invoice_index)
                    {
                        return -1;
                    }
                }
                file_id++;
            }
            // Also reached when invoice_index is past the last file.
            return -1;
        }
        /// <summary>
        /// 通过打印时的页码，查找该页对应的发票文件ID
        /// <para>用于判定页面类型是发票、发票明细、打印机独有程序</para>
        /// </summary>
        /// <param name="printing_page_index">待打印结果文件的页码</param>
        public int GetInvoiceIndex(uint printing_page_index)
        {
            // Unlike GetPrintPageIndex, this takes a 0-based page and returns a position in
            // _print_files.
            uint file_id = 0;
            uint printing_index = 0;
            foreach (var file in _print_files)
            {
                if (file.Selected && file.PrintCopies > 0)
                {
                    // Same range expansion as in SetPrintDocumentAndSettings, kept in step with
                    // it.
                    for (int i = 0; i < file.PrintCopies; i++)
                    {
                        int start_index = 0;
                        int end_index = file.TotalPage - 1;
                        string[] range_list = file.PrintRange.Split('-');
                        if (range_list.Length == 2
                            && int.TryParse(range_list[0], out start_index)
                            && int.TryParse(range_list[1], out end_index))
                        {
                            if (end_index >= 1 && end_index <= file.TotalPage)
                            {
                                --end_index;
                            }
                            else
                            {
                                end_index = file.TotalPage - 1;
                            }
                            if (start_index >= 1 && start_index <= end_index)
                            {
                                --start_index;
                            }
                            else
                            {
                                start_index = 0;
                            }
                        }
                        for (int j = start_index; j <= end_index; j++)
                        {
                            printing_index++;
                        }
                    }
                    // printing_index: 表示打印内容的：截至当前文件的总页面数，如：8页
                    // printing_page_index: 表示要获取某个具体页对应的信息，如：第2页；一页两张发票时，该页上半张是第 2n 张发票页
                    uint invoice_page_index = _print_settings!.LayoutMethod == PageLayoutMethod.Average2 ? printing_page_index * 2 : printing_page_index;
                    // The first file whose running page total passes the target owns it: with
                    // files of 3 pages, one unselected, and 2 pages, single layout page 3 gives
                    // position 2, while on two-per-sheet page 1 maps to invoice page 2 and gives
                    // position 0.
                    if (printing_index > invoice_page_index)
                    {
                        return (int)file_id;
                    }
                }
                file_id++;
            }
            // When no file matches, the result is the file count rather than -1, so callers should
            // compare it with the list size.
            return (int)file_id;
        }

        #endregion 页码查找

        /// <summary>
        /// 取得某个打印页上的发票图片，并给出每张图片的查验章文字与章图片
        /// </summary>
        /// <param name="print_page_index">打印页序号（从 0 开始）</param>
        /// <param name="stamp_text">查验章文字</param>
        /// <param name="stamp_file">查验章图片文件</param>
        /// <returns>发票图片文件，超出页数时返回 null</returns>
        private string[]? GetPrintPage_InvoiceImage(int print_page_index, ref string[] stamp_text, ref string[] stamp_file)
        {
            // The two-per-sheet branch also checks list bounds; the single branch relies on
            // _total_pages equalling the invoice page count.
            if (print_page_index >= _total_pages)
            {
                return null;
            }
            // Stamp choice per page: OK gets the approval image under the program's
            // Resource\Images folder plus its text, Fail gets text with no file, and any other
            // result leaves both empty.
            if (_print_settings!.LayoutMethod == PageLayoutMethod.Average2)
            {
                // Callers must pass arrays with room for both halves; MakePrintPages always passes
                // two-slot arrays.
                Trace.Assert(stamp_text.Length >= 2 && stamp_file.Length >= 2);
                int top_index = print_page_index * 2;
                if (top_index >= _invoice_pages.Count)
                {
                    return null;
                }
                var pair_files = new string[2];
                var top_page = _invoice_pages[top_index];
                pair_files[0] = top_page.PageFile;
                if (top_page.CheckInvoiceResult == CHECKINVOICERESULT.OK)
                {
                    stamp_text[0] = "查验通过";
                    stamp_file[0] = Path.Combine(AppContext.BaseDirectory, "Resource", "Images", "Approved.png");
                }
                else if (top_page.CheckInvoiceResult == CHECKINVOICERESULT.Fail)
                {
                    stamp_text[0] = "查验失败";
                    stamp_file[0] = "";
                }
                else
                {
                    stamp_text[0] = "";
                    stamp_file[0] = "";
                }
                // A missing page image throws rather than leaving a blank slot, which ends the
                // whole MakePrintPages run.
                if (!File.Exists(pair_files[0]))
                {
                    throw new FileNotFoundException("发票图片（上）文件不存在。", pair_files[0]);
                }

                // With an odd number of invoice pages the last sheet has no second page: its path
                // is empty and its stamp slots keep whatever the caller passed in.
                int bottom_index = top_index + 1;
                if (bottom_index < _invoice_pages.Count)
                {
                    var bottom_page = _invoice_pages[bottom_index];
                    pair_files[1] = bottom_page.PageFile;
                    if (bottom_page.CheckInvoiceResult == CHECKINVOICERESULT.OK)
                    {
                        stamp_text[1] = "查验通过";
                        stamp_file[1] = Path.Combine(AppContext.BaseDirectory, "Resource", "Images", "Approved.png");
                    }
                    else if (bottom_page.CheckInvoiceResult == CHECKINVOICERESULT.Fail)
                    {
                        stamp_text[1] = "查验失败";
                        stamp_file[1] = "";
                    }
                    else
                    {
                        stamp_text[1] = "";
                        stamp_file[1] = "";
                    }
                    if (!File.Exists(pair_files[1]))
                    {
                        throw new FileNotFoundException("发票图片（下）文件不存在。", pair_files[1]);
                    }
                }
                else
                {
                    pair_files[1] = "";
                }
                return pair_files;
            }

            Trace.Assert(stamp_text.Length >= 1 && stamp_file.Length >= 1);
            var single_file = new string[1];
            var page = _invoice_pages[print_page_index];
            single_file[0] = page.PageFile;
            if (page.CheckInvoiceResult == CHECKINVOICERESULT.OK)
            {
                stamp_text[0] = "查验通过";
                stamp_file[0] = Path.Combine(AppContext.BaseDirectory, "Resource", "Images", "Approved.png");
            }
            else if (page.CheckInvoiceResult == CHECKINVOICERESULT.Fail)
            {
                stamp_text[0] = "查验失败";
                stamp_file[0] = "";
            }
            else
            {
                stamp_text[0] = "";
                stamp_file[0] = "";
            }
            if (!File.Exists(single_file[0]))
            {
                throw new FileNotFoundException("发票图片文件不存在。", single_file[0]);
            }
            return single_file;
        }

        /// <summary>
        /// 用 WPF 绘制发票查验章
        /// </summary>
        private void _DrawStamp(
            DrawingVisual visual
            , DrawingContext dc
            , string text
            , string stamp_file
            , double left
            , double top)
        {
            // Draws nothing, text included, when the stamp file is missing or cannot be decoded.
            if (File.Exists(stamp_file))
            {
                BitmapImage? approved = LoadBitmapImageFromPath(stamp_file);
                if (approved != null)
                {
                    // The stamp is drawn unscaled at its pixel size, with its top-left corner at
                    // (left, top).
                    dc.DrawImage(approved, new Rect(left, top, approved.PixelWidth, approved.PixelHeight));
                    var ft = new FormattedText(
                        text,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("SimHei"),
                        24,
                        Brushes.Red,
                        VisualTreeHelper.GetDpi(visual).PixelsPerDip);
                    // Centres the text over the image and lifts it 5 units above it: a 200-pixel
                    // stamp with 96-wide text gives text_left = left + 52.
                    double text_left = left + (approved.PixelWidth - ft.Width) / 2;
                    double text_top = top - ft.Height - 5;
                    dc.DrawText(ft, new Point(text_left, text_top));
                }
            }
        }

        /// <summary>
        /// 制作待打印页面
        /// </summary>
        public void MakePrintPages(Action<int, int>? onProcess, Action<int>? onEnd)
        {
            Logger.Debug("准备进行内容排版。");
            // 因为打印内容可能超过 1 页，每页都使用 A4 纸面打印，
            // 超过 1 页时，需要分页打印。
            if (_print_settings == null)
            {
                throw new InvalidOperationException("打印设置未初始化。");
            }
            // Each sheet is drawn into its own DrawingVisual; the using block must close the
            // drawing context before the visual is rendered below.
            for (int page = 0; page < _total_pages; page++)
            {
                // New arrays for each sheet, so stamp slots never carry over from the previous
                // sheet.
                var stamp_text = new string[2];
                var stamp_file = new string[2];
                var print_image_files = GetPrintPage_InvoiceImage(page, ref stamp_text, ref stamp_file);
                if (print_image_files != null)
                {
                    // 开始绘图
                    var visual = new DrawingVisual();
                    using (DrawingContext drawingContext = visual.RenderOpen())
                    {
                        int stamp_offset = 50;
                        Logger.Debug($"正在排版第 {page + 1} 页，共 {_total_pages} 页。");
                        // White background first, since the rendered bitmap is transparent
                        // wherever nothing is drawn.
                        drawingContext.DrawRectangle(Brushes.White, null, new Rect(0, 0, _page_image_size.X, _page_image_size.Y));
                        // The first image is opened by URI here, not through
                        // LoadBitmapImageFromPath.
                        BitmapImage bitmapimage = new BitmapImage(new Uri(print_image_files[0], UriKind.Absolute));
                        // Only Portrait and Landscape are handled; any other PageOrientation value
                        // leaves the sheet with just its white background.
                        if (_print_settings.LayoutOrientation == PageOrientation.Portrait //竖向排版
                            && _print_settings.LayoutMethod == PageLayoutMethod.Average2    //一张A4纸打印 2 张发票
                            )
                        {
                            // Two per sheet, portrait: each image is fitted to full width and half
                            // height and centred horizontally. For a 2480×3508 sheet and a
                            // 2000×1000 image, scale is min(1.24, 1.754) = 1.24, giving 2480×1240
                            // at left 0.
                            double scale = Math.Min(
                                _page_image_size.X / bitmapimage.PixelWidth,
                                _page_image_size.Y / 2.0 / bitmapimage.PixelHeight);
                            double left = (_page_image_size.X - bitmapimage.PixelWidth * scale) / 2;
                            drawingContext.DrawImage(bitmapimage, new Rect(left, 0, bitmapimage.PixelWidth * scale, bitmapimage.PixelHeight * scale));
                            if (File.Exists(stamp_file[0]))
                            {
                                // The stamp sits StampRightOffsetMultiplier inches in from the
                                // image's right edge and stamp_offset pixels below the image's
                                // top.
                                _DrawStamp(visual, drawingContext, stamp_text[0], stamp_file[0], bitmapimage.PixelWidth * scale + left - Config.ImageDPI * StampRightOffsetMultiplier, stamp_offset);
                            }
                            // The lower half, and with it the middle line, is drawn only when its
                            // file exists; the empty path left by an odd page count skips it.
                            if (File.Exists(print_image_files[1])) //底部内容可以为空
                            {
                                BitmapImage? bitmapimage2 = new BitmapImage(new Uri(print_image_files[1], UriKind.Absolute));
                                scale = Math.Min(
                                    _page_image_size.X / bitmapimage2.PixelWidth,
                                    _page_image_size.Y / 2.0 / bitmapimage2.PixelHeight);
                                left = (_page_image_size.X - bitmapimage2.PixelWidth * scale) / 2;
                                drawingContext.DrawImage(bitmapimage2, new Rect(left, _page_image_size.Y / 2, bitmapimage2.PixelWidth * scale, bitmapimage2.PixelHeight * scale));
                                if (File.Exists(stamp_file[1]))
                                {
                                    _DrawStamp(visual, drawingContext, stamp_text[1], stamp_file[1], bitmapimage2.PixelWidth * scale + left - Config.ImageDPI * StampRightOffsetMultiplier, _page_image_size.Y / 2 + stamp_offset);
                                }
                                if (_print_settings.MiddleLine) // 分隔线：横穿页面中部
                                {
                                    drawingContext.DrawLine(new Pen(Brushes.Black, Config.ImageDPI / 96.0), new Point(0, _page_image_size.Y / 2), new Point(_page_image_size.X, _page_image_size.Y / 2));
                                }
                            }
                        }
                        else if (_print_settings.LayoutOrientation == PageOrientation.Portrait)
                        {
                            // Single portrait: fitted to the whole sheet and centred horizontally;
                            // vertically centred unless Stick_2_Top pins it to the top edge.
                            double scale = Math.Min(
                                _page_image_size.X / bitmapimage.PixelWidth,
                                _page_image_size.Y / bitmapimage.PixelHeight);
                            double top = 0;
                            double left = (_page_image_size.X - bitmapimage.PixelWidth * scale) / 2;
                            if (_print_settings.LayoutMethod != PageLayoutMethod.Stick_2_Top)
                            {
                                top = (_page_image_size.Y - bitmapimage.PixelHeight * scale) / 2;
                            }
                            drawingContext.DrawImage(bitmapimage, new Rect(left, top, bitmapimage.PixelWidth * scale, bitmapimage.PixelHeight * scale));
                            if (File.Exists(stamp_file[0]))
                            {
                                _DrawStamp(visual, drawingContext, stamp_text[0], stamp_file[0], bitmapimage.PixelWidth * scale + left - Config.ImageDPI * StampRightOffsetMultiplier, top + stamp_offset);
                            }
                        }
                        else if (_print_settings.LayoutOrientation == PageOrientation.Landscape //横向排版
                                 && _print_settings.LayoutMethod == PageLayoutMethod.Average2    //一张A4纸打印 2 张发票
                                )
                        {
                            // Two per sheet, landscape: each image is fitted to half width and
                            // full height and centred vertically, the first starting at the left
                            // edge and the second at the middle.
                            double scale = Math.Min(
                                _page_image_size.Y / bitmapimage.PixelHeight,
                                _page_image_size.X / 2.0 / bitmapimage.PixelWidth);
                            double top = (_page_image_size.Y - bitmapimage.PixelHeight * scale) / 2;
                            drawingContext.DrawImage(bitmapimage, new Rect(0, top, bitmapimage.PixelWidth * scale, bitmapimage.PixelHeight * scale));
                            if (File.Exists(stamp_file[0]))
                            {
                                _DrawStamp(visual, drawingContext, stamp_text[0], stamp_file[0], bitmapimage.PixelWidth * scale - Config.ImageDPI * StampRightOffsetMultiplier, top + stamp_offset);
                            }
                            if (File.Exists(print_image_files[1])) //底部内容可以为空
                            {
                                BitmapImage? bitmapimage2 = new BitmapImage(new Uri(print_image_files[1], UriKind.Absolute));
                                scale = Math.Min(
                                    _page_image_size.Y / bitmapimage2.PixelHeight,
                                    _page_image_size.X / 2.0 / bitmapimage2.PixelWidth);
                                top = (_page_image_size.Y - bitmapimage2.PixelHeight * scale) / 2;
                                drawingContext.DrawImage(bitmapimage2, new Rect(_page_image_size.X / 2, top, bitmapimage2.PixelWidth * scale, bitmapimage2.PixelHeight * scale));
                                if (File.Exists(stamp_file[1]))
                                {
                                    _DrawStamp(visual, drawingContext, stamp_text[1], stamp_file[1], bitmapimage2.PixelWidth * scale + _page_image_size.X / 2 - Config.ImageDPI * StampRightOffsetMultiplier, top + stamp_offset);
                                }
                                if (_print_settings.MiddleLine) // 分隔线：纵贯页面中部
                                {
                                    drawingContext.DrawLine(new Pen(Brushes.Black, Config.ImageDPI / 96.0), new Point(_page_image_size.X / 2, 0), new Point(_page_image_size.X / 2, _page_image_size.Y));
                                }
                            }
                        }
                        else if (_print_settings.LayoutOrientation == PageOrientation.Landscape)
                        {
                            // Single landscape: fitted to the whole sheet and centred vertically;
                            // horizontally centred unless Stick_2_Top pins it to the left edge.
                            double scale = Math.Min(
                                _page_image_size.X / bitmapimage.PixelWidth,
                                _page_image_size.Y / bitmapimage.PixelHeight);
                            double left = 0;
                            double top = (_page_image_size.Y - bitmapimage.PixelHeight * scale) / 2;
                            if (_print_settings.LayoutMethod != PageLayoutMethod.Stick_2_Top)
                            {
                                left = (_page_image_size.X - bitmapimage.PixelWidth * scale) / 2;
                            }
                            drawingContext.DrawImage(bitmapimage, new Rect(left, top, bitmapimage.PixelWidth * scale, bitmapimage.PixelHeight * scale));
                            if (File.Exists(stamp_file[0]))
                            {
                                _DrawStamp(visual, drawingContext, stamp_text[0], stamp_file[0], bitmapimage.PixelWidth * scale + left - Config.ImageDPI * StampRightOffsetMultiplier, top + stamp_offset);
                            }
                        }
                    }
                    // fileLock is static, so renders and saves from every instance are serialised.
                    lock (fileLock)
                    {
                        Logger.Debug($"正在保存第 {page + 1} 页的预览图片，共 {_total_pages} 页。");
                        // Rendered at 96 DPI so one drawing unit is one pixel, making the bitmap
                        // exactly _page_image_size in pixels, with fractions truncated.
                        RenderTargetBitmap render_target = new RenderTargetBitmap((int)_page_image_size.X, (int)_page_image_size.Y, 96, 96, PixelFormats.Pbgra32);
                        render_target.Render(visual);
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(render_target));
                        // Sheets are numbered from 1 in the file name, and FileMode.Create
                        // overwrites a preview left from an earlier run.
                        string filename = Path.Combine(Config.PrintPreviewFilePath, $"page_{page + 1}.png");
                        _print_pages.Add(filename);
                        using FileStream fs = new FileStream(filename, FileMode.Create);
                        encoder.Save(fs);
                    }
                }
                if (onProcess != null)
                {
                    // Progress reports 0 first and the 1-based sheet just finished; it fires even
                    // for a sheet that produced no image.
                    onProcess(0, page + 1);
                }
            }
            // The count passed to onEnd is always 0.
            onEnd?.Invoke(0);
        }
        #endregion

        #region 加载图片大小
        internal static BitmapImage? LoadBitmapImageFromPath(string path)
        {
            if (!File.Exists(path))
                return null;

            Logger.Trace($"正在加载图片文件：{path}");
            try
            {
                // 关键：用 FileShare.ReadWrite 读字节，不占用文件锁
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // The whole file is copied into memory so the decoder never holds the file open.
                var ms = new MemoryStream();
                fs.CopyTo(ms);
                ms.Position = 0;

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = ms;
                bmp.CacheOption = BitmapCacheOption.OnLoad;   // 读完立即关闭底层流，release file handle
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                // Decode failures are logged and returned as null, so callers treat a bad file
                // like a missing one.
                Logger.Error($"无法加载图片：{path}\n{ex.Message}", nameof(LoadBitmapImageFromPath));
                return null;
            }
        }

        static readonly object fileLock = new object();
        #endregion
    }
}
