/*
 * Declares two native entry points in OfdUtil\ofd_util.dll: one takes a DPI and an OFD path and
 * returns an unmanaged pointer, and the other takes such a pointer. _init creates the page image
 * folder that extracted pages are written into.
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
    [DllImport("OfdUtil\\ofd_util.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern IntPtr ofd_util_convert(uint dpi, string ofd_path);

    [DllImport("OfdUtil\\ofd_util.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void ofd_util_free(IntPtr image_list);

    /// <summary>
    /// 准备发票页面图片目录（ExtractAllPages 写入其中）。
    /// </summary>
    public static void _init()
    {
        // CreateDirectory returns quietly when the folder already exists, so calling _init again
        // changes nothing.
        Directory.CreateDirectory(Config.InvoicePageFilePath);
    }
}
