/*
 * Turns every page of an invoice file into a PNG at the given DPI, in
 * Config.InvoicePageFilePath\{id}\{page}.png with pages counted from 0, where PrintLayout reads
 * them. PDF pages are rendered by PDFium through BatchPrint.Core's PdfPageSource; OFD pages come
 * from the native ofd_util library as 32-bit BGRA images.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using BatchPrint.Base;
using BatchPrint.Core.Formats;
using Helper.Common;

namespace BatchPrint.Controllers
{
    partial class FormatConversion
    {
        /// <summary>
        /// 提取发票文件的所有页面为 PNG 图片，返回页数。
        /// </summary>
        public static int ExtractAllPages(string full_path, string id, int dpi)
        {
            string dir = Path.Combine(Config.InvoicePageFilePath, id);
            Directory.CreateDirectory(dir);
            if (full_path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                using var pdf = new PdfPageSource(full_path, null);
                for (int i = 0; i < pdf.PageCount; i++)
                {
                    using var bmp = pdf.Render(i, dpi);
                    bmp.Save(Path.Combine(dir, $"{i}.png"), ImageFormat.Png);
                }
                Logger.Info($"已提取 PDF 发票 {full_path} 的 {pdf.PageCount} 页。");
                return pdf.PageCount;
            }
            if (full_path.EndsWith(".ofd", StringComparison.OrdinalIgnoreCase))
            {
                IntPtr list_ptr = ofd_util_convert((uint)dpi, full_path);
                if (list_ptr == IntPtr.Zero)
                {
                    throw new InvalidOperationException("无法解析 OFD 文件：" + full_path);
                }
                try
                {
                    var list = Marshal.PtrToStructure<OfdImageInfoList>(list_ptr);
                    int size = Marshal.SizeOf<OfdImageInfo>();
                    for (int i = 0; i < list.count; i++)
                    {
                        var image = Marshal.PtrToStructure<OfdImageInfo>(IntPtr.Add(list.images, i * size));
                        using var bmp = new System.Drawing.Bitmap((int)image.width, (int)image.height, (int)image.width * 4, PixelFormat.Format32bppArgb, image.data);
                        bmp.SetResolution(dpi, dpi);
                        bmp.Save(Path.Combine(dir, $"{i}.png"), ImageFormat.Png);
                    }
                    Logger.Info($"已提取 OFD 发票 {full_path} 的 {list.count} 页。");
                    return (int)list.count;
                }
                finally
                {
                    ofd_util_free(list_ptr);
                }
            }
            throw new NotSupportedException("不支持的发票文件：" + full_path);
        }
    }
}
