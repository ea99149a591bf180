using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace PDFToolkit.ViewModels.Splitter;

/// <summary>One page in the scrolling PDF viewer: display size in DIPs (points),
/// rotation, and a lazily-rendered rasterized image.</summary>
public class ScrollPageItem : INotifyPropertyChanged
{
    public int PageNumber { get; init; }
    public double WidthPts { get; init; }
    public double HeightPts { get; init; }

    private double _boxWidth;
    public double BoxWidth { get => _boxWidth; set { _boxWidth = value; OnPropertyChanged(); } }

    private double _boxHeight;
    public double BoxHeight { get => _boxHeight; set { _boxHeight = value; OnPropertyChanged(); } }

    /// <summary>Clockwise rotation (0/90/180/270) applied to the page view.</summary>
    private int _angle;
    public int Angle
    {
        get => _angle;
        // Notifies only on a real change, so rebinding the same angle does not re-trigger view
        // updates.
        set { if (_angle != value) { _angle = value; OnPropertyChanged(); } }
    }

    /// <summary>Height the page takes in the scrolling stack.</summary>
    public double LayoutHeight { get; set; }

    private ImageSource? _image;
    public ImageSource? PageImage
    {
        get => _image;
        // ShowPlaceholder depends on PageImage, so it must be raised along with it or the
        // placeholder stays stale.
        set { _image = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowPlaceholder)); }
    }

    /// <summary>DPI the current <see cref="PageImage"/> was rendered at; 0 if none.</summary>
    public int RenderedDpi { get; set; }

    /// <summary>Single-page raster dimensions in pixels at <see cref="RenderedDpi"/>.</summary>
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }

    /// <summary>Width (px) the current <see cref="PageImage"/> was rendered at.</summary>
    public int RenderedPixelWidth { get; set; }

    private bool _loading;
    public bool IsLoading
    {
        get => _loading;
        // Also raises ShowPlaceholder, although ShowPlaceholder reads only PageImage.
        set { _loading = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowPlaceholder)); }
    }

    private bool _hasError;
    public bool HasError
    {
        get => _hasError;
        set { _hasError = value; OnPropertyChanged(); }
    }

    /// <summary>True while no page image is available.</summary>
    public bool ShowPlaceholder => PageImage == null;

    /// <summary>
    /// Returns the item to "no image" state; RenderedDpi 0 marks that a re-render is needed.
    /// PixelWidth and PixelHeight are kept.
    /// </summary>
    public void Release()
    {
        PageImage = null;
        RenderedDpi = 0;
        RenderedPixelWidth = 0;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string name = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One page thumbnail in the plan/reorder pickers.</summary>
public class PageThumbnailItem : INotifyPropertyChanged
{
    public int PageNumber { get; init; }
    public const double TileWidth = 120;
    /// <summary>
    /// Height follows the page aspect but stays within 60..200; e.g. the default 1.414 gives
    /// round(169.68) = 170.
    /// </summary>
    public double TileHeight => System.Math.Round(System.Math.Clamp(TileWidth * AspectRatio, 60, 200));
    public double AspectRatio { get; init; } = 1.414;
    private ImageSource? _thumb;
    public ImageSource? Thumbnail
    {
        get => _thumb;
        set { _thumb = value; OnPropertyChanged(); }
    }

    /// <summary>The thumbnail failed to render.</summary>
    public bool Failed { get; set; }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string name = "")
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
