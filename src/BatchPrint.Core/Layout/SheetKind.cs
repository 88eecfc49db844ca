/*
 * Declares the kinds of sheet the layout code tells apart.
 */
namespace BatchPrint.Core.Layout;

public enum SheetKind { Content, Cover, Report, Blank }
