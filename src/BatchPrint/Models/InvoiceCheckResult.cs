/*
 * Holds one invoice check's process and invoice status codes, optional amount and message.
 */
using System;

namespace BatchPrint.Models
{
    class InvoiceCheckResult
    {
        public int ProcessStatus { get; set; }
        public int InvoiceStatus { get; set; }
        public float? Amount { get; set; }
        public string Message { get; set; } = String.Empty;
    }
}
