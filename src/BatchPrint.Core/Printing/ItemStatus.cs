/*
 * Declares the status values for a document item in a print job.
 */
namespace BatchPrint.Core.Printing;

public enum ItemStatus { Pending, Processing, Succeeded, Failed, Cancelled }
