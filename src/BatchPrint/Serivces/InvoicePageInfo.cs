using BatchPrint.Base;
using BatchPrint.Models;
using Helper.Common;
using System.IO;
using System.Windows;
using System.Windows.Xps.Packaging;
using Path = System.IO.Path;
using System.Printing;
using System.Printing.Interop;

namespace BatchPrint.Serivces
{
    /// <summary>
    /// 打印任务
    /// </summary>
    internal struct InvoicePageInfo
    {
        /// <summary>
        /// 发票校验结果
        /// </summary>
        internal CHECKINVOICERESULT CheckInvoiceResult;

        /// <summary>
        /// 打印文件路径
        /// </summary>
        internal string PageFile;

        /// <summary>
        /// 打印指定页码
        /// </summary>
        internal int PageNO;
    }

   
}
