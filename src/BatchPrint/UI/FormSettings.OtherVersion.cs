/*
 * Adds every file directly inside sourceDir, but not its subfolders, to a ZipLog at zipPath, and
 * closes the archive even when adding a file throws.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BatchPrint.Base;
using BatchPrint.Models;

namespace BatchPrint.UI;

public partial class FormSettings : Window
{
    public static void CreateLogZip(string sourceDir, string zipPath)
    {
        ZipLog log_zip = new(zipPath, true);
        try
        {
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                log_zip.AddFile(file);
            }
        }
        finally
        {
            log_zip.Close();
        }
    }
}
