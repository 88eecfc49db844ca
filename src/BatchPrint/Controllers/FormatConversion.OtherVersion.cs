/*
 * NOT BUILT. These two members of FormatConversion come from another version of the program: they
 * call a page cache, OFD and Office readers and a trace manager (CheckIsPDFPrintAble, PdfIO,
 * OpenOfficeIO, AppConfig, TraceManager, InvoiceFileCache ...) that no version here holds, and
 * nothing in the invoice printer calls them. The README lists this file among those left out.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using BatchPrint.Base;
using BatchPrint.Langs;
using BatchPrint.Models;
using Helper.Common;

namespace BatchPrint.Controllers;

partial class FormatConversion
{
    public static int GetInvoiceFilePageCount(string full_path)
    {
        if (!File.Exists(full_path))
            return 0;

        try
        {
            var ret = full_path switch
            {
                string s when s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                    => CheckIsPDFPrintAble.GetPageCount(full_path),
                string s when s.EndsWith(".ofd", StringComparison.OrdinalIgnoreCase)
                    => PdfIO.GetOfdPageCount(full_path),
                _ => (int?)null,
            };
            if (ret is not null) return ret.Value;
            TraceManager.Default.Info($"OpenOfficeDocument : {full_path}");
            using var doc = OpenOfficeIO.OpenOfficeDocument.CreateFromFile(full_path);
            return doc.GetPageCount();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString());
            return 0;
        }
    }
    public static int ExtractOfdAllPages(string ofd_full_path, string png_dir, int extract_dpi)
    {
        {
            var ofd_size = PdfIO.GetOfdPageSize(ofd_full_path);
            var png_paths = FormatConversion.ofd_util__ofd_extract_all_pages(ofd_size, (extract_dpi / 96), ofd_full_path, png_dir, extract_dpi)!;
            for (int i = 0; i < png_paths.Count; ++i)
            {
                FormatConversion.InvoiceFileCache? cache = GetOneInvoiceFileCache(AppConfig.PageCacheDir, png_paths[i]);
                if (cache is { treeList.Count: 0 })
                {
                    var path = FormatConversion.EncryptString(png_paths[i]);
                    var cache_path = Path.Combine(png_dir, path);
                    var res = point_list_to_png(cache.CacheValue, AppConfig.ImageDPI, true, png_paths[i], cache_path);
                }
            }
            return png_paths.Count;
        }

    }
}
