/*
 * Wraps Win32 printing calls so the batch printer can build and edit printer DEVMODE settings,
 * send image files straight to a printer through GDI, follow the spooled job through WMI, and pick
 * a queue that can take A4 paper. GetPrinterDM returns a DEVMODE byte array, optionally after
 * showing the driver's settings dialog. Callers keep that array and pass it back to GetPrinterDM,
 * to ParseDevMode for display, and to PrintImages, which creates a printer DC from it and returns
 * the StartDoc job id. That job id and the printer name then go to GetJobInfo to read progress.
 * The class keeps no state between calls, and each call opens and frees its own handles and
 * unmanaged buffers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using BatchPrint.Base;
using Helper.Common;

namespace BatchPrint.Serivces
{
    internal class PrinterHelper
    {
        #region 常量定义

        /// <summary>
        /// Flag values for the fMode argument of DocumentProperties: OUT_BUFFER writes the
        /// resulting DEVMODE, IN_BUFFER merges an input DEVMODE into it first, and PROMPT shows the
        /// driver's dialog.
        /// </summary>
        public const int DM_PROMPT = 4;
        public const int DM_OUT_BUFFER = 2;
        public const int DM_IN_BUFFER = 8;

        // 光栅操作码：源拷贝
        private const uint SRCCOPY = 0x00CC0020;

        /// <summary>
        /// A4 纸张在 WPF 设备无关单位（1/96 英寸）下的宽度。
        /// </summary>
        private const double A4WidthDip = 210.0 / 25.4 * 96.0;

        /// <summary>
        /// Capability selectors for DeviceCapabilities, used by SupportsA4 to ask for the list of
        /// paper codes and the list of paper dimensions.
        /// </summary>
        private const ushort DC_PAPERS = 2;
        private const ushort DC_PAPERSIZE = 3;

        /// <summary>
        /// Paper code for A4 as stored in DEVMODE.dmPaperSize. SetParameters writes it, and
        /// SupportsA4 looks for it in the driver's paper list.
        /// </summary>
        private const ushort DMPAPER_A4 = 9;
        #endregion

        #region P/Invoke 声明

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Auto)]
        public static extern int DocumentProperties(
            IntPtr hwnd, IntPtr hPrinter, string pDeviceName,
            IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("gdi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern int StartDoc(IntPtr hdc, [In] ref DOCINFO lpdi);

        [DllImport("gdi32.dll")]
        public static extern bool EndDoc(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern int AbortDoc(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool StartPage(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool EndPage(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        private static extern bool StretchBlt(IntPtr hdcDest, int nXOriginDest, int nYOriginDest,
            int nWidthDest, int nHeightDest,
            IntPtr hdcSrc, int nXOriginSrc, int nYOriginSrc, int nWidthSrc, int nHeightSrc, uint dwRop);

        #endregion


        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DeviceCapabilities(string pDevice, string pPort,
            ushort fwCapability, IntPtr pOutput, IntPtr pDevMode);

        /// <summary>
        /// 获取打印机驱动返回的 DEVMODE 结构。
        /// </summary>
        /// <param name="printerName">打印机名称。</param>
        /// <param name="paper_size">纸张尺寸：0=A4，11=A5。</param>
        /// <param name="paper_orientation">纸张方向：0=竖向，1=横向。</param>
        /// <param name="ownerHwnd">父窗口句柄。如果为 0，则不会设置父窗口。</param>
        /// <param name="show_dialog">是否显示打印机设置对话框。</param>
        /// <returns>返回包含 DEVMODE 数据的字节数组；如果用户未确认设置，则返回 null。</returns>
        public static byte[] GetPrinterDM(string printerName, byte[] dm_origin,int paper_size, int paper_orientation, IntPtr ownerHwnd = default, bool show_dialog = false)
        {
            if (!OpenPrinter(printerName, out IntPtr hPrinter, IntPtr.Zero))
            {
                throw new Exception("无法打开打印机：" + printerName);
            }

            try
            {
                // With null buffers and fMode 0, DocumentProperties returns the full DEVMODE size
                // for this driver, including the driver's private bytes. Both buffers are
                // allocated at that size.
                int bytesNeeded = PrinterHelper.DocumentProperties(ownerHwnd, hPrinter, printerName, IntPtr.Zero, IntPtr.Zero, 0);
                if (bytesNeeded <= 0)
                {
                    throw new Exception("无法获取 DEVMODE 大小");
                }
                IntPtr pDevMode = Marshal.AllocHGlobal(bytesNeeded);
                IntPtr pDevModeInput = Marshal.AllocHGlobal(bytesNeeded);

                try
                {
                    int result = 0;
                    //读取默认设置
                    if (dm_origin.Length < 1)//首次没有任何记录时，初始化
                    {
                        result = PrinterHelper.DocumentProperties(
                            ownerHwnd, hPrinter, printerName,
                            pDevMode, IntPtr.Zero, DM_OUT_BUFFER);
                       
                    }
                    else
                    {
                        // Copies at most bytesNeeded bytes, so a saved array longer than the
                        // current driver's DEVMODE cannot overrun the buffer. A shorter array
                        // fills only the front of it.
                        Marshal.Copy(dm_origin, 0, pDevModeInput, Math.Min(dm_origin.Length, bytesNeeded));
                        result = PrinterHelper.DocumentProperties(
                            ownerHwnd, hPrinter, printerName,
                            pDevMode, pDevModeInput, /* Input DEVMODE */
                             DM_IN_BUFFER | DM_OUT_BUFFER
                             );
                        
                    }
                    if (result < 0)
                    {
                        throw new Exception("无法读取当前 DEVMODE");
                    }

                    // The final call reads from pDevMode and writes back into it, so the edits
                    // made by SetParameters are merged and then validated by the driver. PROMPT is
                    // added only when the dialog is wanted.
                    int flags = DM_OUT_BUFFER | DM_IN_BUFFER;
                    if (show_dialog)
                    {
                        flags |= DM_PROMPT;
                    }
                    //修改

                    SetParameters(pDevMode, paper_size, paper_orientation);



                    //显示
                    result = PrinterHelper.DocumentProperties(
                        ownerHwnd, hPrinter, printerName,
                        pDevMode, pDevMode, /* Input DEVMODE */
                        flags);

                    
                    // DocumentProperties returns IDOK (1) on success when no dialog is shown. With
                    // PROMPT set it returns 1 only when the user confirms, so a cancel (2) falls
                    // through and returns null.
                    if (result == 1) // IDOK
                    {
                        byte[] outputDevMode = new byte[bytesNeeded];
                        // The whole bytesNeeded block is copied, driver-private data included.
                        // That lets the array be passed back later as dm_origin or as devModeData
                        // without losing driver settings.
                        Marshal.Copy(pDevMode, outputDevMode, 0, bytesNeeded);
                        return outputDevMode;
                    }
                    return null;
                }
                finally
                {
                    Marshal.FreeHGlobal(pDevMode);
                    Marshal.FreeHGlobal(pDevModeInput);
                }
            }
            finally
            {
                PrinterHelper.ClosePrinter(hPrinter);
            }
        }
        /// <summary>
        /// 修改DEVMODE结构中的纸张大小和纸张方向参数。
        /// </summary>
        /// <param name="pDevMode">指向 DEVMODE 结构的指针。</param>
        /// <param name="paper_size">纸张尺寸：0=A4，11=A5，-1=不修改</param>
        /// <param name="paper_orientation">纸张方向：0=竖向，1=横向，-1=不修改</param>
        private static void SetParameters(IntPtr pDevMode, int paper_size, int paper_orientation)
        {
            // Reads only the public DEVMODE fields, edits them, and writes them back into the same
            // buffer. The caller's next DocumentProperties call then sees the new values.
            DEVMODE devMode = Marshal.PtrToStructure<DEVMODE>(pDevMode);
            // A negative value leaves the field unchanged. Otherwise 0 selects A4 and any other
            // value selects A5, so passing 5 also gives A5.
            if (paper_size >= 0)
            {
                // 要求修改纸张大小参数
                devMode.dmPaperSize = paper_size == 0 ? (short)DMPAPER_A4 : (short)11; // 11=A5(DMPAPER_A5)
                devMode.dmFields |= 2;// DM_PAPERSIZE;
            }
            // The dmFields bits mark which fields the driver must honour. A field changed without
            // its bit set may be ignored when the driver merges the DEVMODE.
            if (paper_orientation >= 0)
            {
                // 要求修改纸张方向
                devMode.dmOrientation = paper_orientation == 0 ? (short)1 : (short)2; // 1=DMORIENT_PORTRAIT(竖向), 2=DMORIENT_LANDSCAPE(横向)
                devMode.dmFields |= 1;//DM_ORIENTATION;
            }

            // 设置基本参数
            devMode.dmCopies = 1;
            devMode.dmFields |= 256;//DM_COPIES; // 份数

            Marshal.StructureToPtr(devMode, pDevMode, false);
        }
        /// <summary>
        /// Returns the paper name, the raw paper code, an orientation label and the raw orientation
        /// code. Any orientation value other than 1 is labelled landscape, so 2 gives "横向".
        /// </summary>
        public static (string, short, string, short) ParseDevMode(byte[] devModeData)
        {
            // 将 byte[] 转换为 IntPtr
            IntPtr devModePtr = Marshal.AllocHGlobal(devModeData.Length);
            try
            {
                Marshal.Copy(devModeData, 0, devModePtr, devModeData.Length);
                // Only the leading public part of the array is marshalled, so the array must be at
                // least as long as the DEVMODE structure.
                DEVMODE devMode = Marshal.PtrToStructure<DEVMODE>(devModePtr);

                string paperSizeName = GetPaperName(devMode.dmPaperSize);
                string orientation = devMode.dmOrientation == 1 ? "纵向" : "横向";

                return (paperSizeName, devMode.dmPaperSize, orientation, devMode.dmOrientation);
            }
            finally
            {
                Marshal.FreeHGlobal(devModePtr);
            }
        }

        /// <summary>
        /// Codes 11 and 60 both show as "A5". Any code not listed shows as a custom label that
        /// includes the number, for example 256 becomes "自定义(256)".
        /// </summary>
        private static string GetPaperName(short paperSize)
        {
            // 根据纸张大小代码返回纸张名称
            return paperSize switch
            {
                1 => "Letter",
                2 => "Letter Small",
                3 => "Tabloid",
                4 => "Ledger",
                5 => "Legal",
                6 => "Statement",
                7 => "Executive",
                8 => "A3",
                9 => "A4",
                10 => "A4 Small",
                11 => "A5",
                60 => "A5",
                12 => "B4",
                13 => "B5",
                _ => $"自定义({paperSize})"
            };
        }
        /// <summary>
        /// Prints every path in imagePaths as its own page inside a single spooler job, repeated
        /// copies times in order. With copies = 2 and three images, the job has six pages ordered
        /// 1,2,3,1,2,3. Returns the job id that StartDoc gave, for use with GetJobInfo.
        /// </summary>
        public static int PrintImages(string printerName, byte[] devModeData, int copies, List<string> imagePaths)
        {
            Logger.Info("正在通过" + printerName + "生成打印任务。");
            int job_id = -1;
            // 将 byte[] 转换为 IntPtr
            IntPtr devModePtr = Marshal.AllocHGlobal(devModeData.Length);

            try
            {
                Marshal.Copy(devModeData, 0, devModePtr, devModeData.Length);
                // The DEVMODE bytes become the DC's initial settings, so paper size, orientation
                // and dmCopies come from the array. The copies argument adds repeats on top of
                // that.
                IntPtr hdc = PrinterHelper.CreateDC(null, printerName, null, devModePtr);
                if (hdc == IntPtr.Zero)
                {
                    throw new Exception("无法创建打印机 DC。");
                }
                try
                {
                    PrinterHelper.DOCINFO docInfo = new PrinterHelper.DOCINFO
                    {
                        cbSize = Marshal.SizeOf<PrinterHelper.DOCINFO>(),
                        lpszDocName = "Evtevio批量打印任务-" + System.DateTime.Now.ToString("yyyyMMdd-HHmmss"),
                    };
                    job_id = PrinterHelper.StartDoc(hdc, ref docInfo);
                    // StartDoc returns a positive job id on success. job_id stays -1 until then,
                    // which tells the catch block whether a job exists to abort.
                    if (job_id <= 0)
                    {
                        throw new Exception("无法开始打印文档。");
                    }
                    for (int i = 0; i < copies; i++)
                    {
                        Logger.Info($"正在打印第 {i + 1} 份，共 {copies} 份。");
                        foreach (var imagePath in imagePaths)
                        {
                            if (!PrinterHelper.StartPage(hdc))
                            {
                                throw new Exception("无法开始新页。");
                            }
                            Logger.Info($"正在打印页面图片：{imagePath}");
                            using (var bitmap = new System.Drawing.Bitmap(imagePath))
                            {
                                IntPtr hbitmap = bitmap.GetHbitmap();
                                // The bitmap must be selected into a memory DC compatible with the
                                // printer before StretchBlt can copy from it. The previous object
                                // is kept so it can be selected back in later.
                                IntPtr pMemoryDC = PrinterHelper.CreateCompatibleDC(hdc);
                                IntPtr pOldMemoryBmp = PrinterHelper.SelectObject(pMemoryDC, hbitmap);

                                // 获取打印页面的可打印宽度
                                const int HORZRES = 8;   // 可打印宽度(像素)
                                // HORZRES is the printable width in device pixels. The image is
                                // drawn from the top-left corner of the printable area.
                                int paperWidthPx = GetDeviceCaps(hdc, HORZRES);
                                // 原始图片尺寸（像素）
                                int imgWidthPx = bitmap.Width;
                                int imgHeightPx = bitmap.Height;
                                int imgWidthPhysical = paperWidthPx;//图片宽度使用纸张宽度
                                // Scales the height by the same ratio as the width, multiplying
                                // before dividing to keep precision. For example, a 2480×3508
                                // image on a 4960-pixel-wide page gives 3508×4960/2480 = 7016.
                                int imgHeightPhysical = imgHeightPx * paperWidthPx / imgWidthPx;//图片高度等比例缩放
                                // 绘制到页面
                                PrinterHelper.StretchBlt(hdc, 0, 0, imgWidthPhysical, imgHeightPhysical,
                                    pMemoryDC, 0, 0, imgWidthPx, imgHeightPx, SRCCOPY);

                                // 释放临时占用的GDI资源
                                PrinterHelper.SelectObject(pMemoryDC, pOldMemoryBmp);
                                // The original object is selected back into the memory DC before
                                // the bitmap is deleted, because GDI will not delete a bitmap that
                                // is still selected into a DC.
                                PrinterHelper.DeleteObject(hbitmap);
                                PrinterHelper.DeleteDC(pMemoryDC);
                            }

                            // 结束当前页
                            if (!PrinterHelper.EndPage(hdc))
                            {
                                throw new Exception("无法结束页面。");
                            }
                        }
                    }
                    PrinterHelper.EndDoc(hdc);



                }
                catch
                {
                    // 已开始的打印任务出错时取消，不留下未结束的任务
                    if (job_id > 0)
                    {
                        // Runs only after StartDoc has succeeded. It cancels the partly spooled
                        // job before the exception is rethrown, and the finally block still
                        // deletes the DC.
                        PrinterHelper.AbortDoc(hdc);
                    }
                    throw;
                }
                finally
                {
                    PrinterHelper.DeleteDC(hdc);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(devModePtr);
            }
            // Reached only when the job ended normally, because every failure above rethrows
            // before this point.
            Logger.Info($"打印任务已提交，任务ID：{job_id}");

            return job_id;
        }

        /// <summary>
        /// Queried is -1 when job_id is not positive or the WMI query fails, 0 when no matching job
        /// is found, and 1 when a job is found. TotalPages is the WMI TotalPages value plus
        /// PagesPrinted.
        /// </summary>
        public static (int Queried, int TotalPages, int PagesPrinted) GetJobInfo(string printer_name,int job_id)
        {
            int queried = 0;
            int totalPages = 0;
            int pagesPrinted = 0;

            if (job_id <= 0)
            {
                return (-1, totalPages, pagesPrinted);
             }

            try
            {
                // Doubles backslashes and escapes single quotes so the name is valid inside the
                // quoted WQL literal. This matters for network names such as \\server\queue. A
                // null name becomes empty and matches every job.
                string escapedName = (printer_name ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
                using (var searcher = new System.Management.ManagementObjectSearcher(@"SELECT * FROM Win32_PrintJob WHERE Name LIKE '%" + escapedName + "%'"))
                {
                    foreach (System.Management.ManagementObject job in searcher.Get())
                    {
                        // The MOF text is used only in the trace log when a job matches.
                        string s = job.GetText(System.Management.TextFormat.Mof);
                        // A missing JobId is read as 0, which can never equal the positive job_id
                        // checked above. If several jobs share the id, the last one seen sets the
                        // result.
                        int jid = Convert.ToInt32(job["JobId"]?.ToString() ?? "0");

                        if (jid == job_id)
                        {
                            pagesPrinted = Convert.ToInt32(job["PagesPrinted"]?.ToString() ?? "0");

                            // A job that is already done and has left the queue is no longer
                            // returned by WMI, so queried stays 0.
                            totalPages = Convert.ToInt32(job["TotalPages"]?.ToString() ?? "0")+ pagesPrinted;

                            queried = 1;
                            Logger.Trace("查询任务返回：" + s);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("WMI 查询任务失败: " + ex.Message);
                queried = -1;
                return (queried,totalPages, pagesPrinted);
            }


            return (queried, totalPages, pagesPrinted);
        }

        /// <summary>
        /// First looks for the A4 code in the driver's paper list. If it is not there, it accepts
        /// any paper at least 2000 wide; DC_PAPERSIZE reports sizes in tenths of a millimetre, so
        /// A4's 2100 passes. Any exception counts as no A4 support.
        /// </summary>
        public static bool SupportsA4(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return false;
            }

            try
            {
                // A call with a null output buffer returns only the number of entries, which sets
                // the buffer size for the second call. Each entry is a 16-bit paper code.
                int paperCount = DeviceCapabilities(printerName, null, DC_PAPERS, IntPtr.Zero, IntPtr.Zero);
                if (paperCount > 0)
                {
                    IntPtr papersBuffer = Marshal.AllocHGlobal(paperCount * sizeof(ushort));
                    try
                    {
                        int result = DeviceCapabilities(printerName, null, DC_PAPERS, papersBuffer, IntPtr.Zero);
                        if (result > 0)
                        {
                            short[] papers = new short[paperCount];
                            Marshal.Copy(papersBuffer, papers, 0, paperCount);
                            if (papers.Contains((short)DMPAPER_A4))
                            {
                                return true;
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(papersBuffer);
                    }
                }

                // Used when the paper list has no A4 code or cannot be read. Each entry is a
                // POINT, with X as width and Y as height.
                int sizeCount = DeviceCapabilities(printerName, null, DC_PAPERSIZE, IntPtr.Zero, IntPtr.Zero);
                if (sizeCount > 0)
                {
                    int pointSize = Marshal.SizeOf<POINT>();
                    IntPtr sizeBuffer = Marshal.AllocHGlobal(sizeCount * pointSize);
                    try
                    {
                        int result = DeviceCapabilities(printerName, null, DC_PAPERSIZE, sizeBuffer, IntPtr.Zero);
                        if (result > 0)
                        {
                            for (int i = 0; i < sizeCount; i++)
                            {
                                var size = Marshal.PtrToStructure<POINT>(IntPtr.Add(sizeBuffer, i * pointSize));
                                // Any size whose width reaches the threshold returns true, so
                                // larger papers such as A3 also count.
                                if (size.X >= 2000)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(sizeBuffer);
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Prefers the default queue when it passes SupportsA4, then the first queue that does. If
        /// none passes, it returns the default queue, which may be null.
        /// </summary>
        public static PrintQueue GetValidA4PrintQueue(LocalPrintServer printServer)
        {
            PrintQueue defaultQueue = printServer.DefaultPrintQueue;
            if (defaultQueue != null && SupportsA4(defaultQueue.FullName))
            {
                return defaultQueue;
            }

            return printServer.GetPrintQueues().FirstOrDefault(q => SupportsA4(q.FullName)) ?? defaultQueue;
        }

        /// <summary>
        /// Field order matches the Win32 DOCINFO layout that StartDoc reads. cbSize must be set to
        /// the marshalled size before the call, and null lpszOutput and lpszDatatype are passed
        /// through as null.
        /// </summary>
        public struct DOCINFO
        {
            public int cbSize;
            public string lpszDocName;
            public string lpszOutput;
            public string lpszDatatype;
            public int fwType;
        }

        /// <summary>
        /// Receives one width-height pair from DeviceCapabilities(DC_PAPERSIZE), so its layout must
        /// stay two 32-bit integers.
        /// </summary>
        private struct POINT
        {
            public int X;
            public int Y;
        }
    }
}
