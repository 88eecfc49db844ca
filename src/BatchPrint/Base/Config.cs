/*
 * Holds process-wide print settings and paths as static state, built from the common application
 * data folder and the temp folder. String settings are read from an INI file beside the
 * executable, with a caller-supplied default. A native signing export is wrapped so that each
 * returned string is copied and then freed. GetPrintQueue fills PrinterName and DM from a valid A4
 * queue when either is unset, so later calls reuse the chosen printer by name.
 */
using Helper.Common;
using IniParser;
using System;
using System.Printing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.IO;
using BatchPrint.Serivces;
using BatchPrint.Models;

namespace BatchPrint.Base
{
    /// <summary>
    /// 全局设置类
    /// </summary>
    internal static class Config
    {
        // 公司名称
        private static string _CompanyName = "";

        // 软件名称
        private static string _AppName = "JMBatchPrint";

        // app数据目录
        private static string _AppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _CompanyName, _AppName);

        // 发票页面文件路径
        private static string _InvoicePageFilePath = Path.Combine(_AppDataPath, "InvoicePages");

        // 打印预览文件路径
        private static string _PrintPreviewFilePath = Path.Combine(Path.GetTempPath(), _AppName, "PrintPreview");

        // 图片DPI
        private static int _ImageDPI = 300;

        // 打印纸类型名称
        private static string _PaperName = "A4";

        // 打印方向
        private static PageOrientation _PaperOrientation = PageOrientation.Landscape;

        // PDF文档排版方式
        private static PageLayoutMethod _PageLayoutMethod = PageLayoutMethod.AlignCenter;

        // 中线
        private static bool _MiddleLine = false;

        // 打印参数
        private static PrintSetting _PrintSetting = new PrintSetting()
        {
            PaperSize = new PageMediaSize(PageMediaSizeName.ISOA4),
            LayoutOrientation = PageOrientation.Portrait,
            LayoutMethod = PageLayoutMethod.AlignCenter,
            MiddleLine = false
        };

        /// <summary>
        /// Returns a pointer to a native UTF-8 string; GetSign pairs each returned pointer with
        /// exactly one FreeString call.
        /// </summary>
        [DllImport("Helper.Resources.dll", EntryPoint = "GetSign", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr NativeGetSign(string input);

        /// <summary>
        /// Releases a pointer obtained from NativeGetSign; the pointer must not be read after this
        /// call.
        /// </summary>
        [DllImport("Helper.Resources.dll", EntryPoint = "FreeString", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void FreeString(IntPtr ptr);

        #region --- 属性 ---

        /// <summary>
        /// 公司名称
        /// </summary>
        public static string CompanyName => _CompanyName;

        /// <summary>
        /// 软件名称
        /// </summary>
        public static string AppName => _AppName;

        /// <summary>
        /// app数据目录
        /// </summary>
        public static string AppDataPath => _AppDataPath;

        /// <summary>
        /// 发票页面文件路径
        /// </summary>
        public static string InvoicePageFilePath => _InvoicePageFilePath;

        /// <summary>
        /// 打印预览文件路径
        /// </summary>
        public static string PrintPreviewFilePath => _PrintPreviewFilePath;

        /// <summary>
        /// 软件版本
        /// </summary>
        public static string AppVersion
        {
            get
            {
                // GetEntryAssembly can return null, for example when the code is hosted from
                // unmanaged code; the fixed version string covers that case.
                var assembly = System.Reflection.Assembly.GetEntryAssembly();
                if (assembly != null)
                {
                    return assembly.GetName().Version.ToString();
                }
                else
                {
                    return "1.0.0.0";
                }
            }
        }

        /// <summary>
        /// 软件类型ID
        /// </summary>
        public static int SoftwareType => Convert.ToInt32(Get_Config("Config", "SoftwareTypeID", "5"));

        /// <summary>
        /// 获取签名
        /// </summary>
        /// <param name="time_stamp"></param>
        /// <returns></returns>
        public static string GetSign(string time_stamp)
        {
            IntPtr signPtr = NativeGetSign(time_stamp);
            // The text is copied into a managed string before the native buffer is released, so
            // this step must come before FreeString.
            var ret = Marshal.PtrToStringUTF8(signPtr);
            FreeString(signPtr);
            return ret;
        }

        /// <summary>
        /// 图片DPI
        /// </summary>
        public static int ImageDPI => _ImageDPI;

        /// <summary>
        /// 打印纸类型名称
        /// </summary>
        public static string PaperName => _PaperName;

        /// <summary>
        /// 打印方向
        /// </summary>
        public static PageOrientation PaperOrientation => _PaperOrientation;

        /// <summary>
        /// PDF文档排版方式
        /// </summary>
        public static PageLayoutMethod PageLayoutMethod => _PageLayoutMethod;

        /// <summary>
        /// 中线
        /// </summary>
        public static bool MiddleLine => _MiddleLine;

        /// <summary>
        /// 打印参数
        /// </summary>
        public static PrintSetting PrintSetting
        {
            // The setter replaces the whole object; GetPrintQueue reads PaperSize and
            // LayoutOrientation from whichever instance is current when it builds DM.
            get => _PrintSetting; set => _PrintSetting = value;
        }

        /// <summary>
        /// 正常使用的打印机名
        /// </summary>
        public static string PrinterName { get; set; } = "";

        /// <summary>
        /// 打印机设置dm
        /// </summary>
        public static byte[] DM { get; set; } = null;

        #endregion

        #region --- 函数 ---

        /// <summary>
        /// 获取打印队列
        /// </summary>
        public static PrintQueue GetPrintQueue()
        {
            using (LocalPrintServer pserver = new LocalPrintServer())
            {
                // Reusing the saved printer needs both a name and device-mode bytes; if either is
                // missing, both are rebuilt together so they describe the same printer.
                if (string.IsNullOrEmpty(PrinterName) || DM == null)
                {
                    Logger.Info($"没有设置正在使用的打印机，正在使用默认参数，从默认打印机获取设置。");
                    var pQueue = PrinterHelper.GetValidA4PrintQueue(pserver);
                    PrinterName = pQueue.Name;

                    // Encodes a 0/1 flag for GetPrinterDM: ISOA4 gives 0 and any other paper size
                    // gives 1.
                    var IsA4 = PrintSetting.PaperSize.PageMediaSizeName == PageMediaSizeName.ISOA4 ? 0 : 1;
                    // Portrait gives 0 and any other orientation gives 1; with the default
                    // settings (ISOA4, Portrait) both flags are 0.
                    var IsLandscape = PrintSetting.LayoutOrientation == PageOrientation.Portrait ? 0 : 1;
                    // An empty array is passed as the starting device mode; storing the result in
                    // DM makes later calls take the else branch.
                    DM = PrinterHelper.GetPrinterDM(PrinterName, new byte[0], IsA4, IsLandscape, IntPtr.Zero, false);

                    return pQueue;
                }
                else
                {
                    // Looks up the saved printer by name and leaves DM as it is.
                    return pserver.GetPrintQueue(PrinterName);
                }
            }
        }

        /// <summary>
        /// 获取配置
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="default_value"></param>
        /// <returns></returns>
        public static string Get_Config(string section, string key, string default_value)
        {
            // The file is looked up in the application base directory, not under AppDataPath.
            var config_path = Path.Combine(AppContext.BaseDirectory, "Config.ini");
            var parser = new FileIniDataParser();
            // The file is parsed on every call, so edits to Config.ini are seen by the next read.
            var data = parser.ReadFile(config_path);
            string config_str = data[section][key];
            // A null or empty value falls back to default_value; for example, SoftwareType gets
            // "5" when SoftwareTypeID under the Config section is blank.
            if (!string.IsNullOrEmpty(config_str))
            {
                return config_str;
            }
            return default_value;
        }

        #endregion

    }
}
