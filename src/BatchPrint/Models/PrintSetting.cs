/*
 * Groups paper size, orientation, layout, middle-line flag and copies, defaulting to one copy.
 */
using System.Printing;

namespace BatchPrint.Models;

public class PrintSetting
{
    public PageMediaSize PaperSize;
    public PageOrientation LayoutOrientation;
    public PageLayoutMethod LayoutMethod;
    public bool MiddleLine;
    public int PrintCopies = 1;
}
