/*
 * Talks to the Windows spooler through winspool and gdi32 calls. GetPrinterDM produces a DEVMODE
 * byte blob with the requested paper size and orientation, optionally after the driver's own
 * dialog, and ParseDevMode reads key fields back from such a blob. PrintImages prints image files
 * one per page using settings built from the blob and returns a job id that GetJobInfo can look
 * up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media.Media3D;
using Helper.Common;

namespace BatchPrint.Serivces;

partial class PrinterHelper
{
    /// <summary>
    /// These are standard DocumentProperties modes: OUT_BUFFER writes settings to the output
    /// buffer, IN_BUFFER merges the input buffer, and PROMPT shows the driver dialog. They combine
    /// by OR.
    /// </summary>
    public const int DM_PROMPT = 4;
    public const int DM_OUT_BUFFER = 2;
    public const int DM_IN_BUFFER = 8;

    [DllImport("winspool.drv", EntryPoint = "OpenPrinter",
        SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool OpenPrinter(
        string pPrinterName,
        out nint phPrinter, nint pDefault);

    [DllImport("winspool.drv", EntryPoint = "ClosePrinter",
        SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool ClosePrinter(nint hPrinter);

    [DllImport("winspool.drv", EntryPoint = "DocumentProperties",
        CharSet = CharSet.Auto)]
    public static extern int DocumentProperties(nint hwnd,
        nint hPrinter,
        string pDeviceName,
        nint pDevModeOutput, // The address of a buffer to which the function writes a DEVMODE structure containing the newly initialized device settings.
        nint pDevModeInput, // The address of a DEVMODE structure that the function uses to initialize the device settings.
        int fMode         // Operation to perform.
    );

    [DllImport("gdi32.dll", EntryPoint = "CreateDC", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr CreateDC(
     string lpszDriver,           // driver name
     string lpszDevice,           // printer name
     string lpszOutput,           // null
     nint lpInitData);           // device data

    public struct DOCINFO
    {
        public int cbSize;
        public string lpszDocName;
        public string lpszOutput;
        public string lpszDatatype;
        public int fwType;
    }

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    public static extern int StartDoc(IntPtr hdc, [In] ref DOCINFO lpdi);

    [DllImport("gdi32.dll")]
    public static extern bool EndDoc(IntPtr hdc);

    [DllImport("gdi32.dll")]
    public static extern bool StartPage(IntPtr hdc);

    [DllImport("gdi32.dll")]
    public static extern bool EndPage(IntPtr hdc);

    public static byte[] GetPrinterDM(string printerName, int paper_size, int paper_orientation, IntPtr ownerHwnd = default, bool show_dialog = false)
    {
        byte[] devModeData;
        if (!OpenPrinter(printerName, out IntPtr printerHandle, 0))
        {
            // An empty array is the failure result, so callers should check Length before using
            // the blob.
            return [];
        }
        // With null buffers and mode 0, the call returns the byte count the driver needs: the
        // public DEVMODE fields plus its private data.
        var size = DocumentProperties(ownerHwnd, printerHandle, printerName, IntPtr.Zero, IntPtr.Zero, 0);
        if (size <= 0)
        {
            ClosePrinter(printerHandle);
            return [];
        }
        // Allocated to the driver's size rather than DEVMODE's, because driver-private bytes
        // follow the public fields; the next call fills it with the printer's defaults.
        nint hDevMode = Marshal.AllocHGlobal(size);

        // 获取默认设置
        _ = DocumentProperties(IntPtr.Zero, printerHandle, printerName, hDevMode, IntPtr.Zero, DM_OUT_BUFFER);
        var devMode = Marshal.PtrToStructure<DEVMODE>(hDevMode);
        // Values are DEVMODE codes, e.g. 9 for A4 paper, and 1 for portrait or 2 for landscape
        // orientation.
        devMode.dmPaperSize = (short)paper_size;
        devMode.dmOrientation = (short)paper_orientation;

        Marshal.StructureToPtr(devMode, hDevMode, true);
        // Passing the buffer as both input and output lets the driver take in the edited fields
        // and write its resulting settings back in place.
        _ = DocumentProperties(IntPtr.Zero, printerHandle, printerName, hDevMode, hDevMode, DM_OUT_BUFFER | DM_IN_BUFFER);

        if (show_dialog)
        {
            /*
            * 弹出系统“Windows 文档属性设置”窗口
            * 如果想添加新方向那么就用 DeviceCapabilities函数得到新方向
            */
            size = DocumentProperties(ownerHwnd, printerHandle, printerName, hDevMode, hDevMode, DM_OUT_BUFFER | DM_IN_BUFFER | DM_PROMPT);
        }

        devMode = Marshal.PtrToStructure<DEVMODE>(hDevMode);
        try
        {
            // Copies the public part and the driver's extra bytes, e.g. dmSize 220 plus
            // dmDriverExtra 1024 gives 1244 bytes.
            devModeData = new byte[devMode.dmSize + devMode.dmDriverExtra];
            devMode.Print();
            Marshal.Copy(hDevMode, devModeData, 0, devModeData.Length);
        }
        finally
        {
            Marshal.FreeHGlobal(hDevMode);
            ClosePrinter(printerHandle);
        }

        return devModeData;
    }

    public static (string driverName, short paperSize, string docName, short orientation) ParseDevMode(byte[] devModeData)
    {
        // Pinned so the garbage collector cannot move the array while it is read as a DEVMODE; the
        // blob must be at least that long.
        GCHandle pinnedData = GCHandle.Alloc(devModeData, GCHandleType.Pinned);
        try
        {
            var structure = Marshal.PtrToStructure<DEVMODE>(pinnedData.AddrOfPinnedObject());
            return (structure.dmDeviceName, structure.dmPaperSize, structure.dmFormName.TrimEnd('\0'), structure.dmOrientation);
        }
        finally
        {
            pinnedData.Free();
        }
    }

    public static int PrintImages(string printerName, byte[] devModeData, List<string> imagePaths)
    {
        int rawJobId = -1;

        PrintDocument pd = new()
        {
            PrinterSettings = (System.Drawing.Printing.PrinterSettings)Printing.GetPrinterSettings(printerName, devModeData),
            DocumentName = " Batch print",
            OriginAtMargins = false, // 设置打印原点, 关闭后视图所示的打印原点在图像可打印区域左上角. 如果开启后, 视图所示的打印原点在纸张打印区域左上角
        };
        pd.PrintPage += (sender, e) =>
        {
            // Returning here leaves HasMorePages false, which ends the job without consuming an
            // image.
            if (e.PageSettings!.Bounds == default) return;

            // Image.FromFile keeps the file locked until Dispose, so the image is disposed before
            // File.Delete.
            Image image = Image.FromFile(imagePaths[0]);
            RectangleF PrintArea = new RectangleF(
            e.MarginBounds.X,
            e.MarginBounds.Y,
            e.MarginBounds.Width,
            e.MarginBounds.Height
            );
            e.Graphics!.DrawImage(image, PrintArea);
            image.Dispose();
            File.Delete(imagePaths[0]);
            // Consumes the caller's list from the front: three paths print three pages, each file
            // is deleted after drawing, and the list ends empty. An empty list throws on the first
            // page.
            imagePaths.RemoveAt(0);
            e.HasMorePages = (imagePaths.Count != 0);

            var printController = pd.PrintController as StandardPrintController;
            // Only the first page records a job id; it stays -1 if the controller is not a
            // StandardPrintController.
            if (printController is not null && rawJobId == -1)
                rawJobId = printController.JobId;
        };
        // Runs synchronously, raising PrintPage until HasMorePages is false.
        pd.Print();

        return rawJobId;
    }

    public static (int rawStatus, int jobStatus, int pagesPrinted) GetJobInfo(string printer_name, int job_id)
    {
        if (!PrintQueue_FindJobById(
            new System.Printing.PrintServer(),
            printer_name, job_id,
            out var status, out var job_status,
            out var pages_printed,
            out var submitted_time
        ))
            return (0, (int)job_status, 0);

        if (job_status > 0)
            TraceManager.Default.Info($"PrinterHelper.GetJobInfo: job {job_id} is on {printer_name}, status = {status}, job_status = {job_status}, pages_printed = {pages_printed}, submitted_time = {submitted_time.ToString("yyyy-MM-dd hh:mm:ss ")}");

        return ((int)status, (int)job_status, pages_printed);
    }
}
