/*
 * Prints through the standard print dialog on the default queue and copies the chosen paper size
 * and orientation into Config.PrintSetting. PrintWithSavedSettings later puts those stored values
 * onto the default queue's user ticket and writes the document straight to the queue with an
 * XpsDocumentWriter, with no dialog.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps;
using BatchPrint.Base;

namespace BatchPrint.Serivces;

class PrinterManager
{
    //显示打印机设置窗口并保存当前的打印设置
    public void ShowPrintDialogAndSaveSettings(IDocumentPaginatorSource documentToPrint)
    {
        PrintQueue pq = LocalPrintServer.GetDefaultPrintQueue();
        PrintDialog printDialog = new() { PrintQueue = pq };
        if (printDialog.ShowDialog() == true)
        {
            PrintTicket pticket = printDialog.PrintTicket;
            if (pticket.PageMediaSize is not null)
            {
                Config.PrintSetting.PaperSize = pticket.PageMediaSize;
            }

            if (pticket.PageOrientation is not null)
            {
                Config.PrintSetting.LayoutOrientation = pticket.PageOrientation.Value;
            }
            printDialog.PrintDocument(documentToPrint.DocumentPaginator, null);
        }
    }

    //根据保存好的设置初始化打印格式使用这个函数打印
    public void PrintWithSavedSettings(IDocumentPaginatorSource documentToPrint)
    {
        PrintQueue pq = LocalPrintServer.GetDefaultPrintQueue()!;
        PrintTicket pt = pq.UserPrintTicket;
        pq.DefaultPrintTicket.CopyCount = 1;
        pq.UserPrintTicket.CopyCount = 1;
        // The stored paper size replaces the ticket's only when the queue's user ticket already
        // has one, while orientation is always overwritten; copies are forced to one on both the
        // default and the user ticket first.
        if (pt.PageMediaSize is not null)
        {
            pt.PageMediaSize = Config.PrintSetting.PaperSize;
        }
        pt.PageOrientation = Config.PrintSetting.LayoutOrientation;
        XpsDocumentWriter xdw = PrintQueue.CreateXpsDocumentWriter(pq);
        xdw.Write(documentToPrint.DocumentPaginator, pt);
    }
}
