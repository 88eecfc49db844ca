/*
 * Calls the cloud service over HTTP through HttpRemoteCall. Every method is a path under the
 * server address in Config.ini ([Config] UpgradeServerPath), signed like the update check:
 * ?time_stamp=<unix seconds>&sign=<Config.GetSign>. Answers come as
 * { return_code, return_data, return_msg }, where 0 means success. Files travel base64-encoded
 * in a JSON body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using BatchPrint.Base;
using BatchPrint.Models;
using Helper.Common;

namespace BatchPrint.Serivces
{
    /// <summary>
    /// 云服务接口的应答
    /// </summary>
    class RPCResult<T>
    {
        /// <summary>
        /// Zero means success; the methods below also require return_data to be non-null before
        /// using it, except GetCheckCount and UpLogFileAsync.
        /// </summary>
        public int return_code { get; set; }
        public T return_data { get; set; }
        public string return_msg { get; set; }
    }

    /// <summary>
    /// 云服务接口
    /// </summary>
    static class RPCApi
    {
        /// <summary>
        /// One client is shared by every call of this static class.
        /// </summary>
        private static readonly HttpRemoteCall _http = new HttpRemoteCall();

        /// <summary>
        /// Reads the server address from the config on every call and signs the current Unix time
        /// in seconds. The query must start with '&amp;' because it is appended after the
        /// signature: Url("GetCheckCount", "&amp;printer_sn=A1") with t = 12345 gives
        /// {server}GetCheckCount?time_stamp=12345&amp;sign=&lt;escaped sign&gt;&amp;printer_sn=A1.
        /// </summary>
        private static string Url(string method, string query = "")
        {
            string server = Config.Get_Config("Config", "UpgradeServerPath", "http://update.example:8080/mcp/v2/sys/");
            var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            return $"{server}{method}?time_stamp={t}&sign={Uri.EscapeDataString(Config.GetSign(t))}{query}";
        }

        /// <summary>
        /// Reads the whole file into memory and base64-encodes it, giving about four characters per
        /// three bytes; a missing file throws here, inside the callers' try blocks.
        /// </summary>
        private static object FileBody(string printer_sn, string full_path) => new
        {
            printer_sn,
            file_name = Path.GetFileName(full_path),
            file_data = Convert.ToBase64String(File.ReadAllBytes(full_path)),
        };

        /// <summary>
        /// 获取可用于查验的云打印机列表，失败时返回空列表
        /// </summary>
        public static List<AvailablePrinter> GetAvailablePrinterList()
        {
            try
            {
                // 在线程池上等待，避免在界面线程上同步等待异步调用造成死锁
                var ret = Task.Run(() => _http.GetAsync<RPCResult<List<AvailablePrinter>>>(Url("GetAvailablePrinterList"))).GetAwaiter().GetResult();
                // A non-zero code or missing data is logged as a warning and falls through to the
                // empty list, as any exception does.
                if (ret.return_code == 0 && ret.return_data != null)
                {
                    return ret.return_data;
                }
                Logger.Warn("获取可用打印机列表失败：" + ret.return_msg);
            }
            catch (Exception ex)
            {
                Logger.Error("获取可用打印机列表出现异常：" + ex.Message);
            }
            return new List<AvailablePrinter>();
        }

        /// <summary>
        /// 查验发票，ProcessStatus 为 1 表示查验已完成
        /// </summary>
        public static async Task<InvoiceCheckResult> InvoiceCheckAsync(string full_path, string printer_sn)
        {
            try
            {
                var ret = await _http.PostAsync<object, RPCResult<InvoiceCheckResult>>(Url("InvoiceCheck"), FileBody(printer_sn, full_path));
                if (ret.return_code == 0 && ret.return_data != null)
                {
                    return ret.return_data;
                }
                // ProcessStatus 0 marks the check as not done; the server message, or an empty
                // string, says why.
                return new InvoiceCheckResult { ProcessStatus = 0, Message = ret.return_msg ?? "" };
            }
            catch (Exception ex)
            {
                Logger.Error("查验发票" + full_path + "出现异常：" + ex.Message);
                // Exceptions become the same not-done result, so callers need no catch of their
                // own.
                return new InvoiceCheckResult { ProcessStatus = 0, Message = ex.Message };
            }
        }

        /// <summary>
        /// 获取打印机的可用查验次数，服务器拒绝时返回 -1
        /// </summary>
        public static async Task<int> GetCheckCount(string printer_sn)
        {
            // There is no try here, so transport or parse errors reach the caller. -1 only stands
            // for a refusal with a non-zero code, and a returned 0 is a real count.
            var ret = await _http.GetAsync<RPCResult<int>>(Url("GetCheckCount", "&printer_sn=" + Uri.EscapeDataString(printer_sn)));
            return ret.return_code == 0 ? ret.return_data : -1;
        }

        /// <summary>
        /// 获取升级信息，失败时 return_code 不为 0
        /// </summary>
        public static async Task<UpgradeInfo> GetUpgradeInfo(string version, int soft_type)
        {
            try
            {
                // UpgradeInfo is read as the whole answer rather than wrapped in RPCResult, since
                // it carries return_code and return_msg itself.
                return await _http.GetAsync<UpgradeInfo>(Url("GetUpgradeInfo", $"&version={Uri.EscapeDataString(version)}&ver_type={soft_type}"));
            }
            catch (Exception ex)
            {
                Logger.Error("获取升级信息出现异常：" + ex.Message);
                // A local failure is reported with return_code -1, so callers handle it like a
                // server refusal.
                return new UpgradeInfo { return_code = -1, return_msg = ex.Message };
            }
        }

        /// <summary>
        /// 上传日志压缩包，返回服务器的说明
        /// </summary>
        public static async Task<string> UpLogFileAsync(string printer_sn, string zip_path)
        {
            try
            {
                var ret = await _http.PostAsync<object, RPCResult<string>>(Url("UpLogFile"), FileBody(printer_sn, zip_path));
                // The server message is preferred; with no message, the code is returned as text,
                // e.g. "0" for a success without a message.
                return ret.return_msg ?? ret.return_code.ToString();
            }
            catch (Exception ex)
            {
                Logger.Error("上传日志出现异常：" + ex.Message);
                return ex.Message;
            }
        }
    }
}
