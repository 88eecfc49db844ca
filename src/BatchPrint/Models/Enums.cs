namespace BatchPrint.Models
{
    /// <summary>
    /// 发票检查结果
    /// </summary>
    public enum CHECKINVOICERESULT
    {
        None = 0,

        OK = 1,

        NotInvoice = 2,

        Fail = 3,

        /// <summary>
        /// 已存在
        /// </summary>
        EXIST = 4,
    }
    public enum PRINTJOB_STATUS
    {
        /// <summary>
        /// 未选择文件
        /// </summary>
        NotSelected = 0,

        /// <summary>
        /// 等待打印
        /// </summary>
        Waiting = 1,

        /// <summary>
        /// 打印中
        /// </summary>
        Printing = 2,

        /// <summary>
        /// 打印结束
        /// </summary>
        PrintEnd = 3,

        /// <summary>
        /// 打印失败
        /// </summary>
        PrintFail = 4
    }

    /// <summary>
    /// PDF文档排版方式
    /// </summary>
    public enum PageLayoutMethod
    {
        /// <summary>
        /// 页面在横向打印纸中央对齐
        /// </summary>
        AlignCenter = 0,

        /// <summary>
        /// A5页面优先于A4页面进行横向打印
        /// </summary>
        Outrank = 1,

        /// <summary>
        /// 两个A5页面平均位置打印
        /// </summary>
        Average2 = 2,

        /// <summary>
        /// 贴边模式（排版见 PrintLayout.MakePrintPages）
        /// </summary>
        Stick_2_Top = 3
    }
}
