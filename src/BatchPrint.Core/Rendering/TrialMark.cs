/*
 * The trial mark: a large grey diagonal line of text across every sheet printed without a licence.
 */
using System.Drawing;
using BatchPrint.Core.Localization;

namespace BatchPrint.Core.Rendering;

public static class TrialMark
{
    public static void Draw(Graphics g, RectangleF area)
    {
        string text = L.T("批印通 试用版");
        using var font = new Font(Loc.PrintFont, Math.Min(area.Width, area.Height) / 9, FontStyle.Bold, GraphicsUnit.World);
        using var brush = new SolidBrush(Color.FromArgb(90, 128, 128, 128));
        Compositor.TurnedText(g, text, font, brush, new PointF(area.Left + area.Width / 2, area.Top + area.Height / 2),
            -(float)(Math.Atan2(area.Height, area.Width) * 180 / Math.PI), Compositor.Measure(text, font));
    }
}
