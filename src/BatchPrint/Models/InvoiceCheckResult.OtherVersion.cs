/*
 * Holds an invoice check's status codes, message and optional amount.
 */
namespace BatchPrint.Models;

class InvoiceCheckResult
{
    public int ProcessStatus { get; set; }
    public int InvoiceStatus { get; set; }
    public string Message { get; set; }
    public float? Amount { get; set; }
}
