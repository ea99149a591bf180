using System.Windows.Media;

namespace PDFToolkit.Services;

/// <summary>Where a non-tiled stamp sits on the page.</summary>
public enum WatermarkAnchor
{
    Center,
    TopLeft, TopCenter, TopRight,
    MiddleLeft, MiddleRight,
    BottomLeft, BottomCenter, BottomRight,
}

/// <summary>
/// Everything about the stamp that the UI controls - an immutable data record,
/// changed by creating a copy with <c>with</c>.
/// </summary>
public sealed record WatermarkSettings
{
    public WatermarkKind Kind { get; init; } = WatermarkKind.Text;

    public string Text { get; init; } = "CONFIDENTIAL";
    public string FontFamily { get; init; } = "Segoe UI";
    public bool Bold { get; init; } = true;
    /// <summary>
    /// Default stamp colour is opaque; how faint it shows is set by Opacity, not by the colour's
    /// alpha.
    /// </summary>
    public Color Color { get; init; } = Color.FromRgb(0xDC, 0x26, 0x26);

    /// <summary>Raw bytes of the chosen image when <see cref="Kind"/> is Image.</summary>
    public byte[]? ImageBytes { get; init; }

    /// <summary>Stamp size as a fraction of the page's (smaller) side.</summary>
    public double SizeOfPage { get; init; } = 0.6;

    /// <summary>0 = invisible, 1 = solid.</summary>
    public double Opacity { get; init; } = 0.25;

    /// <summary>Degrees, anticlockwise. 45 is the classic diagonal.</summary>
    public double Rotation { get; init; } = 45;

    /// <summary>
    /// Ignored while Tile is true.
    /// </summary>
    public WatermarkAnchor Anchor { get; init; } = WatermarkAnchor.Center;

    /// <summary>Repeat the stamp across the page instead of using <see cref="Anchor"/>.</summary>
    public bool Tile { get; init; }

    /// <summary>Tile gap as a fraction of the stamp's own size.</summary>
    public double TileSpacing { get; init; } = 0.6;

    /// <summary>Under the page content (true) or over it (false). Default over it -
    /// the whole point of a stamp is that it is seen.</summary>
    public bool BehindContent { get; init; }

    /// <summary>e.g. "1,3-5"; blank stamps every page.</summary>
    public string PageRange { get; init; } = "";
}
