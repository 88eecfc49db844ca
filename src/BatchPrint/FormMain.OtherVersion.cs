/*
 * Handles the main window's toolbar buttons, adds invoice files to _printFiles and checks them
 * through _checker. Adding files needs _com to be ready: while its Status is false, a click only
 * starts loading it, and the check runs when loading reports back. Otherwise the chosen paths go
 * through add_print_file, which counts accepted PDFs in queue_pdf_count; if any were added,
 * CheckInvoice runs at once, or after WaitToCheckInvoice polls Status. CheckInvoice works through
 * the list in batches of up to ten items checked together and counts the passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using BatchPrint;
using BatchPrint.Base;
using BatchPrint.Controllers;
using BatchPrint.Controllers.InvoiceChecker;
using BatchPrint.Langs;
using BatchPrint.Models;
using BatchPrint.Serivces;
using BatchPrint.UI;
using Helper.Common;
using HandyControl.Controls;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Panel = System.Windows.Controls.Panel;
using MessageBox = HandyControl.Controls.MessageBox;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace BatchPrint;

public partial class FormMain : HandyControl.Controls.Window
{
    readonly List<BatchPrint.Models.PrintFileItem> _printFiles = [];
    readonly List<AvailablePrinter> _printers = [];
    /// <summary>
    /// OnClickFileSelect, WaitToCheckInvoice and CheckInvoice all read this object's Status to
    /// decide whether invoices can be checked yet.
    /// </summary>
    BatchPrint.Controllers.InvoiceChecker.Hlwfpcx_Com _com = new();
    /// <summary>
    /// CheckInvoice calls this checker with list positions, not with item objects.
    /// </summary>
    readonly InvoiceChecker _checker = new ();

    #region Button事件 ================================================

    //退出
    void OnExitClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    //添加文件
    void OnClickFileSelect(object _, RoutedEventArgs e)
    {
        // While _com is not ready, the click loads it from the app data folder and returns without
        // showing the file dialog; onCheckInvoice_done then starts the check once loading
        // completes.
        if (_com.Status == false)
        {
            _com.LoadFrom(Path.Combine(Config.AppDataPath, "InvoiceChecker\\hlwfpcx_com")).ContinueWith(onCheckInvoice_done);
            return;
        }

        var dig = new Microsoft.Win32.OpenFileDialog();
        dig.Multiselect = true;
        dig.FileName = "";
        dig.DefaultExt = ".pdf";
        dig.Filter = LanguageManager.Instance["MainWin_FileExtsFilter"];
        dig.CheckPathExists = true;
        dig.CheckFileExists = true;
        dig.ShowDialog();
        string[] paths = dig.FileNames;
        // The dialog's result is not read; a cancelled dialog leaves FileNames empty, which this
        // check turns into an early return.
        if (paths is null || paths.Length == 0) return;

        // The count is reset on each selection, so only PDFs added by this click decide whether a
        // check starts; add_print_file raises it for each PDF with a positive page count.
        queue_pdf_count = 0;
        foreach (string fullPath in paths)
        {
            add_print_file(fullPath);
        }

        if (queue_pdf_count > 0)
        {
            // A Status of true starts the check now; any other value goes to WaitToCheckInvoice.
            if (_com.Status == true)
                _ = CheckInvoice();
            else
                _ = WaitToCheckInvoice();
        }
    }

    async Task WaitToCheckInvoice()
    {
        // Polls every 500 ms and starts the check as soon as Status stops being false.
        while (_com.Status == false)
            await Task.Delay(500);
        _ = CheckInvoice();
    }

    private void OnSettingClick(object sender, RoutedEventArgs e)
    {
        var settins = new FormSettings();
        // Only a confirmed dialog updates the stamp type and then the layout, in that order.
        if (settins.ShowDialog() == true)
        {
            //修改发票印戳类型
            __ChangeCheckInvoiceType();

            //根据设置菜单更改界面
            __UpdateLayoutBySettings();

        }
    }

    private void OnPrintSettingClick(object sender, RoutedEventArgs e)
    {
        ShowPrintSetting();
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "http://www.help.example",
            UseShellExecute = true,
        });
    }

    private void OnAboutClick(object sender, RoutedEventArgs e)
    {
        new FormAbout().ShowDialog();
    }
    #endregion Button事件 ================================================
    #region 发票查验和入库 ================================================

    /// <summary>
    /// This is the continuation of the load started in OnClickFileSelect; a false status means
    /// checking cannot run, and the user is told so instead.
    /// </summary>
    async void onCheckInvoice_done(ISelfLearnSimilarity.Response response)
    {
        if (response.status == true)
        {
            await CheckInvoice();
        }
        else
        {
            MessageBox.Show(LanguageManager.Instance["MainWin_ErrorMsg_DisableInvoiceCheck"], LanguageManager.Instance["Messagebox_Title_Information"]);
        }
    }

    private async Task<int?> CheckInvoice()
    {
        var ret = 0;
        // A null or empty message counts as a pass. Any other message marks the item FAILED, and
        // the INVALID_ITEM marker fails it without a popup.
        async Task checkInvoice(int index)
        {
            var item = _printFiles[index];
            var message = await _checker.CheckItemAndSaveDatabase(index);
            if (string.IsNullOrEmpty(message))
            {
                ++ret;
            }
            else
            {
                item.CheckInvoiceResult = CHECKINVOICERESULT.FAILED;
                if (message != "INVALID_ITEM")
                    ShowHiddenMessage.ShowOnCreate(message, "");
            }
        }
        var start = 0;
        // Each batch holds up to ten consecutive items and ends early at the first position with
        // no item; its checks run together, and the next batch starts after all of them finish.
        // With 23 files the batches are 0–9, 10–19 and 20–22; then a batch of size 0 ends the
        // loop, and ret holds the number of passes.
        while (true)
        {
            int i;
            for (i = 0; i < 10 && _printFiles.TryGetAt(start + i, out var item) && item is not null; ++i)
            {
                if (item.TotalPage == 10)
                {
                    await checkInvoice(start + i);
                    await Task.Delay(50);
                    return null;
                }
            }
            if (i == 0)
                break;
            // The lambda's own i shadows the batch size and takes each list index in the range in
            // turn.
            await Task.WhenAll(Enumerable.Range(start, i).Select(async i => await checkInvoice(i)));
            start += i;
        }

        return ret;
    }

    void OnClickCheckInvoice(object sender, RoutedEventArgs e)
    {
        ShowCheckInvoiceResult showCheckInvoiceResult = new();
        if (showCheckInvoiceResult.ShowDialog() != true) return;
        string fp_cheksum = showCheckInvoiceResult.FpCheckSum;
        // Shows the checksum returned by the dialog; a cancelled dialog shows nothing.
        MessageBox.Show(fp_cheksum);
    }
    #endregion 发票查验和入库 ================================================
    #region 文件列表相关 ================================================

    void FileList_ClickDelete(object sender, RoutedEventArgs e)
    {
        var selectedItem = sender as Button;
        var tag = selectedItem?.Tag;
        BatchPrint.Models.PrintFileItem? check_item = null;
        foreach (var item in _printFiles)
        {
            // Takes the first item whose ID equals the button's Tag; with no match the list is
            // left unchanged.
            if (item.ID == tag)
            {
                check_item = item;
                break;
            }
        }
        if (check_item is null)
            return;
        _printFiles.Remove(check_item);
        // Refresh makes FileList reread the list, because a plain List raises no change events.
        FileList.Items.Refresh();
    }

    //插入文件到预览区的最后
    void _print_files_insert(string full_path, int page_count = 1)
    {
        // Index is the count before Add, so it equals the item's position in _printFiles.
        // PrintRange covers every page with a trailing semicolon; for example, page_count 3 gives
        // "1-3;".
        var model = new BatchPrint.Models.PrintFileItem(full_path)
        {
            FileName = Path.GetFileName(full_path),
            TotalPage = page_count,
            PrintRange = $"1-{page_count};",
            PrintCopies = 1,
            PrintJobStatus = PRINTJOB_STATUS.READY,
            CheckInvoiceResult = CHECKINVOICERESULT.UNKNOWN,
            CheckInvoiceValue = 0.0f,
            Index = _printFiles.Count,
        };
        _printFiles.Add(model);
    }

    //往预览区追加文件，并判断是否已经存在
    bool add_print_file(string full_path)
    {
        full_path = full_path.Trim('\"');
        // Rejects missing files and extensions not found in okext; the extension is lower-cased
        // before the lookup.
        if (!(File.Exists(full_path) && BatchPrint.Models.PrintFileItem.okext.Contains(Path.GetExtension(full_path).ToLower())))
            return false;

        // The duplicate test is an exact, case-sensitive path comparison, and a duplicate gets a
        // message and is not added.
        if (_printFiles.Any(x => x.FullPath == full_path))
        {
            MessageBox.Show(string.Format(LanguageManager.Instance["MainWin_ErrorMsg_FileIsExist"], full_path), LanguageManager.Instance["Messagebox_Title_Information"]);
            return false;
        }

        if (!File.Exists(full_path))
        {
            MessageBox.Show(string.Format(LanguageManager.Instance["MainWin_ErrorMsg_FileNotExist"], full_path), LanguageManager.Instance["Messagebox_Title_Information"]);
            return false;
        }
        int pageCount = 1;
        // Only PDFs have their pages counted; other accepted types keep a count of 1. A count of 0
        // or less rejects the file, and a positive one also raises queue_pdf_count.
        if (Path.GetExtension(full_path).ToLower() == ".pdf")
        {
            try
            {
                pageCount = FormatConversion.GetInvoiceFilePageCount(full_path);
                if (pageCount <= 0)
                {
                    string error_message = string.Format(LanguageManager.Instance["MainWin_ErrorMsg_FileNotInvoiceFile"], full_path);
                    MessageBox.Show(error_message, LanguageManager.Instance["Messagebox_Title_Information"]);
                    return false;
                }
                else
                    ++queue_pdf_count;
            }
            catch (Exception ex)
            {
                // An exception shows its full text and the file is not added.
                MessageBox.Show(ex.ToString(), LanguageManager.Instance["Messagebox_Title_Information"]);
                return false;
            }
        }

        _print_files_insert(full_path, pageCount);
        return true;
    }

    #endregion 文件列表相关 ================================================
}
