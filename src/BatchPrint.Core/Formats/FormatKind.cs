/*
 * Declares the document kinds the format code tells apart.
 */
namespace BatchPrint.Core.Formats;

public enum FormatKind
{
    Pdf,
    Image,
    Text,
    Word,
    Excel,
    PowerPoint,
    Html,
    Xps,
    Archive
}
