/*
 * Holds one printer's Source value, PrinterSN and PrinterName together.
 */
namespace BatchPrint.Models;

struct AvailablePrinter
{
    public int Source { get; set; }
    public string PrinterSN { get; set; }
    public string PrinterName { get; set; }
}
