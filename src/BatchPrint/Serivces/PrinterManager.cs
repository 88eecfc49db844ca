/*
 * Keeps print settings between runs in two files: the PrintTicket written at the path given to the
 * constructor, and beside it a file holding the printer's queue name.
 * ShowPrintDialogAndSaveSettings prints once with the user's dialog choices and then writes both
 * files. PrintWithSavedSettings needs the ticket file; it loads it, checks through the local print
 * server that the recorded printer still exists, and prints there. A missing file, a failed load
 * or a vanished printer ends the call with a message box.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace BatchPrint.Serivces
{
    /// <summary>
    /// 一个纯粹的工具类，仅用于处理打印设置的保存和加载逻辑。
    /// </summary>
    internal class PrinterManager
    {
        /// <summary>
        /// Path of the ticket file; the printer name file is this path plus ".printer", e.g.
        /// C:\cfg\print.xml gives C:\cfg\print.xml.printer.
        /// </summary>
        private readonly string _settingsFilePath;

        /// <summary>
        /// 初始化打印机管理器。
        /// </summary>
        /// <param name="settingsFilePath">管理打印设置文件的完整路径。</param>
        public PrinterManager(string settingsFilePath)
        {
            _settingsFilePath = settingsFilePath;
        }

        /// <summary>
        /// 显示打印设置对话框，如果用户点击“打印”，则会同时执行一次打印并保存设置。
        /// </summary>
        /// <param name="documentToPrint">要打印的文档对象，通常是 canvas.Paginator。</param>
        public void ShowPrintDialogAndSaveSettings(IDocumentPaginatorSource documentToPrint)
        {
            var printDialog = new PrintDialog();

            // ShowDialog() 会弹出标准的打印设置窗口
            if (printDialog.ShowDialog() == true)
            {
                // 用户点击了“打印”按钮

                // 1. 使用用户在对话框中选择的设置来打印文档
                printDialog.PrintDocument(documentToPrint.DocumentPaginator, "My Print Job");

                // 2. 将用户刚刚选择的设置保存到文件
                var printTicket = printDialog.PrintTicket;
                if (printTicket != null)
                {
                    // Printing happens before saving, so the job has already been sent even if
                    // writing the files throws here.
                    SavePrintTicket(printTicket, printDialog.PrintQueue.FullName);
                    MessageBox.Show("打印设置已成功保存！");
                }
            }
            // 如果用户点击“取消”，什么也不做
        }

        /// <summary>
        /// 使用先前保存的设置快速打印文档。
        /// </summary>
        /// <param name="documentToPrint">要打印的文档对象。</param>
        public void PrintWithSavedSettings(IDocumentPaginatorSource documentToPrint)
        {
            // Only the ticket file is required; a missing printer name file is handled by the
            // fallback in the printer lookup below.
            if (!File.Exists(_settingsFilePath))
            {
                MessageBox.Show("找不到已保存的打印设置文件，请先进行设置。");
                return;
            }

            var printDialog = new PrintDialog();
            // LoadPrintTicket shows its own message and returns null on failure, and then this
            // method ends without printing.
            var printTicket = LoadPrintTicket();

            if (printTicket != null)
            {
                // 检查保存的打印机是否还存在
                // 这是一个好习惯，防止打印机被删除后程序崩溃
                printDialog.PrintTicket = printTicket;
                // Without the name file, the dialog's own queue is used, which is normally the
                // default printer.
                string printerName = File.Exists(PrinterNameFile) ? File.ReadAllText(PrinterNameFile) : printDialog.PrintQueue.FullName;

                if (!IsPrinterAvailable(printerName))
                {
                    MessageBox.Show($"保存的打印机 '{printerName}' 找不到了。请重新设置。");
                    return;
                }

                using var server = new LocalPrintServer();
                // The queue is looked up again by name because IsPrinterAvailable disposes the
                // queue it opened.
                printDialog.PrintQueue = server.GetPrintQueue(printerName);
                printDialog.PrintDocument(documentToPrint.DocumentPaginator, "My Print Job");
                MessageBox.Show($"打印任务已使用'{printerName}'的保存设置发送。");
            }
        }

        /// <summary>
        /// 与打印设置文件并列保存的打印机名，快速打印时送往同一台打印机。
        /// </summary>
        private string PrinterNameFile => _settingsFilePath + ".printer";

        private void SavePrintTicket(PrintTicket printTicket, string printerName)
        {
            // FileMode.Create truncates an existing file, so each save replaces both the ticket
            // and the printer name.
            using (var stream = new FileStream(_settingsFilePath, FileMode.Create))
            {
                printTicket.SaveTo(stream);
            }
            File.WriteAllText(PrinterNameFile, printerName);
        }

        private PrintTicket LoadPrintTicket()
        {
            try
            {
                using (var stream = new FileStream(_settingsFilePath, FileMode.Open))
                {
                    return new PrintTicket(stream);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("加载打印设置失败: " + ex.Message);
                return null;
            }
        }

        private bool IsPrinterAvailable(string printerName)
        {
            try
            {
                using var server = new LocalPrintServer();
                // Any exception from the lookup, for example an unknown printer name, counts as
                // unavailable; the queue is only checked for existence and then disposed.
                using var queue = server.GetPrintQueue(printerName);
                return queue != null;
            }
            catch
            {
                return false;
            }
        }
    }
}
