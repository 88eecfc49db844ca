/*
 * Builds page images for one invoice file in the list. __MakePrintImages looks the item up by
 * index, clears the shared CacheManager, sizes CacheView from the item's page count and hands each
 * page to __ExtractOFD or __ConvertPDF by file extension. Both of those render a page through a
 * native extract call only when its cache slot exists with an empty treeList, then turn the result
 * into a PNG. Any exception is shown in a warning box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BatchPrint.Base;
using BatchPrint.Models;
using Helper.Common;

namespace BatchPrint.Controllers;

/// <summary>
/// 包含发票列表、打印队列、预览功能的核心工作流
/// 【与打印发票相关的功能都在这里】
/// </summary>
partial class PrintWorkflow
{
    /// <summary>
    /// The object is created on first read through ??= and the same one is returned afterwards.
    /// </summary>
    public static PrintWorkflow Instance => __Instance ??= new();
    static PrintWorkflow? __Instance;

    public void __MakePrintImages (int index) {
        try
        {
            // TryGetAt fails for an index outside FileData.Files, and an item whose check result
            // is INVALID gets no images either.
            if (!FileData.Files.TryGetAt(index, out var item) || item is { CheckInvoiceResult: Data.Files.CHECKINVOICERESULT.INVALID })
                return;
            CacheManager.Instance.Clear();

            var full_path = item.FullPath;
            long page_count = FormatConversion.GetInvoiceFilePageCount(full_path); //发票pdf页数
            PageView.InvalidText = string.Empty;
            PageView.Visibility = Visibility.Collapsed;

            // @@@ 发票第1页和第二页的尺寸是不同的，所以用@item.TotalPage来设置CacheView、INVALID，而不是@page_count
            CacheView.Width = item.TotalPage * AppConfig.DesignSize.Width;
            CacheView.Height = AppConfig.DesignSize.Height;

            if (full_path.EndsWith(".ofd", StringComparison.OrdinalIgnoreCase))
            {
                // OFD pages are numbered from 1, and that number is passed as both page and cache
                // index, so a two-page file uses caches 1 and 2.
                for (int page = 1; page <= page_count; page++)
                    __ExtractOFD(page, full_path, item, page);
            }
            else
            {
                // PDF pages also start at 1, but the cache index is page - 1, so page 1 goes to
                // cache 0.
                for (int page = 1; page <= page_count; page++)
                    __ConvertPDF(page, full_path, item, page - 1);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, SR._(SR.Messagebox_Title_Warning));
        }
    }

    void __ExtractOFD(int pageIndex, string full_path, PrintFileItem item, int cache_index)
    {
        var cache = CacheManager.Instance.GetCache(cache_index);
        // Work goes on only when the cache exists and its treeList is empty; a null cache, or one
        // already holding entries, is left as it is.
        if (cache is not { treeList.Count: 0 }) return;
        using var xRes = FormatConversion.ofd_util_ofd_extract_image(pageIndex, full_path, AppConfig.ImageDPI);
        // IsNull or a default Value means the native call gave nothing for this page; the using
        // disposes xRes on every path.
        if (xRes.IsNull || xRes.Value == default) return;

        FormatConversion.point_list_to_png(xRes.Value, AppConfig.ImageDPI, true, item.FullPath);
    }

    void __ConvertPDF(int pageIndex, string full_path, PrintFileItem item, int cache_index = 0)
    {
        var cache = CacheManager.Instance.GetCache(cache_index);
        if (cache is not { treeList.Count: 0 }) return;
        using var xRes = FormatConversion.ofd_util_pdf_extract_image(pageIndex, full_path, AppConfig.ImageDPI);

        if (xRes.IsNull || xRes.Value == default) return;

        FormatConversion.point_list_to_png(xRes.Value, AppConfig.ImageDPI, true, item.FullPath);
    }
}
