/*
 * Defines the contract for a paged document: page count, page sizes in points, and rendering one
 * page at a chosen DPI.
 */
using System.Drawing;

namespace BatchPrint.Core.Formats;

public interface IPageSource : IDisposable
{
    int PageCount { get; }

    /// <summary>页面尺寸，单位为 1/72 英寸。</summary>
    SizeF GetPageSize(int index);

    /// <summary>把指定页渲染成位图，dpi 为目标渲染分辨率。</summary>
    Bitmap Render(int index, int dpi);
}
