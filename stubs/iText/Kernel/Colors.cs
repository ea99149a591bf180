// Replaces iText 7 (not served) for the PDF Toolkit app: iText.Kernel.Colors.
namespace iText.Kernel.Colors;

public abstract class Color
{
    /// <summary>RGB components in 0..1.</summary>
    internal float[] Components { get; }

    private protected Color(float[] components) => Components = components;
}

public class DeviceRgb : Color
{
    public DeviceRgb(int r, int g, int b) : base(new[] { r / 255f, g / 255f, b / 255f }) { }
}
