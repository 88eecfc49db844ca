/*
 * Watermark options, copied by Clone. The default text is translated at construction, and
 * PrintSettings.Normalize clamps opacity, font size and angle.
 */
namespace BatchPrint.Core.Model;

public sealed class WatermarkSettings
{
    public bool Enabled { get; set; }
    public string Text { get; set; } = Localization.L.T("机密");
    public double FontSize { get; set; } = 48;
    public string Color { get; set; } = "#E53935";
    public int Opacity { get; set; } = 35;
    public double Angle { get; set; } = -45;
    public WatermarkPosition Position { get; set; }

    public WatermarkSettings Clone() => (WatermarkSettings)MemberwiseClone();
}
