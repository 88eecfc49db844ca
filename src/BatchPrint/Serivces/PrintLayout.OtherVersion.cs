/*
 * Holds the print job as a FlowDocument whose blocks are tagged with PrintFileItem entries, and
 * maps between invoice indexes and print pages by walking those blocks in order. Pages are counted
 * only for items whose check result is not EXIST, and both lookups and MakePrintPages use that
 * same rule, so their page numbers agree. MakePrintPages then asks FormatConversion for one
 * single-page output per counted page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Documents;
using BatchPrint.Base;
using BatchPrint.Controllers;
using BatchPrint.Models;
using Helper.Common;
using Label = System.Windows.Controls.Label;
using Point = System.Windows.Point;

namespace BatchPrint.Serivces;

partial class PrintLayout : IDisposable
{
    public static PrintLayout Instance { get; } = new PrintLayout();

    public void Dispose()
    {
        DeleteAllPrintDir();
        // Resets the suffix passed to each conversion call.
        _suffixNum = 0;
    }

    public List<string> PrintPages { get; } = [];
    public FlowDocument PrintDocument { get; } = new FlowDocument();
    public void SetPrintDocumentAndSettings(List<PrintFileItem> print_files, PrintSetting printSettings, Point point)
    {
        // The settings go to the shared Config rather than to this instance, so every reader of
        // Config.PrintSetting sees them.
        Config.PrintSetting = printSettings;
        MakePrintDocumentDisplay(print_files, point);
    }
    public int GetPrintPageIndex(uint invoice_index)
    {
        // Returns the 0-based first page of the matching item: with blocks of 3 pages (Index 0),
        // EXIST (Index 1) and 2 pages (Index 2), asking for 2 gives 3.
        var index = 0;
        foreach (var block in PrintDocument.Blocks)
        {
            if (block.Tag is PrintFileItem item)
            {
                if (item.CheckInvoiceResult != CHECKINVOICERESULT.EXIST)
                {
                    if (invoice_index == item.Index)
                    {
                        return index;
                    }
                    index += item.TotalPage;
                }
            }

        }
        return -1;
    }

    public int GetInvoiceIndex(uint printing_page_index)
    {
        var current_page = 0;
        foreach (var block in PrintDocument.Blocks)
        {
            if (block.Tag is not PrintFileItem item)
                continue;
            if (item.CheckInvoiceResult == CHECKINVOICERESULT.EXIST)
                continue;
            current_page += item.TotalPage;
            // With the same blocks, page 3 passes the first item (total 3) and returns Index 2
            // once the total reaches 5.
            if (printing_page_index < current_page)
                return item.Index;
        }
        return -1;
    }

    int _suffixNum;

    void DeleteAllPrintDir()
    {
    }

    /// <summary>
    /// 转换打印内容
    /// </summary>
    public void MakePrintPages(Action<int, int> onProcess, Action<int> onEnd)
    {
        PrintPages.Clear();
        DeleteAllPrintDir();

        int num = 0;
        foreach (var block in PrintDocument.Blocks)
        {
            if (block.Tag is PrintFileItem item)
            {
                if (item.CheckInvoiceResult != CHECKINVOICERESULT.EXIST)
                    num += item.TotalPage;
            }
        }

        for (int i = 0; i < num; i++)
        {
            var outputPath = FormatConversion.__ConvertToSinglePage(i, _suffixNum);
            if (outputPath is null)
            {
                TraceManager.Default.Warning($"MakePrintPages[{i}]: null");
                // The first failed conversion ends the loop, so onEnd receives only the number of
                // pages actually produced.
                break;
            }
            PrintPages.Add(outputPath);
            onProcess(PrintPages.Count, num);
        }
        onEnd(PrintPages.Count);
    }
}
