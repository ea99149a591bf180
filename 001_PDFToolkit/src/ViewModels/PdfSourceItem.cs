/*
 * Models a source document as a list of page thumbnails and builds a one-line status text from its
 * error, load and selection state. Selection counts are cached, so they only update when
 * RefreshCount runs.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PDFToolkit.ViewModels;

/// <summary>
/// A thumbnail of a page, scaled to fit a 132 × 170 box.
/// </summary>
public partial class PageThumb : ObservableObject
{
    public int Number { get; }
    public double ThumbWidth { get; }
    public double ThumbHeight { get; }
    public double WidthPts { get; }
    public double HeightPts { get; }

    public PageThumb(int number, double wPts, double hPts)
    {
        Number = number;
        WidthPts = wPts;
        HeightPts = hPts;
        // Takes the smaller of the two scale factors so that both sides fit the box. For example,
        // in a 100 × 200 box a 400 × 400 page gets min(0.25, 0.5) = 0.25 and becomes 100 × 100.
        double s = Math.Min(PdfToImageViewModel.ThumbMaxW / wPts, PdfToImageViewModel.ThumbMaxH / hPts);
        ThumbWidth = Math.Round(wPts * s);
        ThumbHeight = Math.Round(hPts * s);
    }

    [ObservableProperty] private BitmapSource? _thumbnail;

    // True by default.
    [ObservableProperty] private bool _isSelected = true;
}

/// <summary>
/// One source file: its pages and how many of them are selected.
/// </summary>
public partial class PdfSourceItem : ObservableObject
{
    /// <param name="path">Path to the file.</param>
    public PdfSourceItem(string path)
    {
        Path = path;
        SizeText = CompressorViewModel.FormatSize(new FileInfo(path).Length);
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    public string SizeText { get; }

    /// <summary>Raw file contents.</summary>
    public byte[]? Bytes { get; set; }

    public ObservableCollection<PageThumb> Pages { get; } = new();

    public bool ThumbsLoaded { get; set; }

    /// <summary>Total number of pages in the source.</summary>
    public int PageCount => Pages.Count;

    [ObservableProperty]
    private string _error = "";

    /// <summary>
    /// Error has no NotifyPropertyChangedFor, so this handler raises the HasError and InfoText
    /// changes itself.
    /// </summary>
    partial void OnErrorChanged(string value)
    {
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(InfoText));
    }

    public bool HasError => Error.Length > 0;

    [ObservableProperty] private bool _isActive;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(InfoText))]
    private int _selectedCount;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(InfoText))]
    private bool _isLoaded;

    /// <summary>
    /// A non-empty Error takes priority. If there is no error and the source is not yet loaded, the
    /// text reads "Reading…". Once loaded, 1 of 1 selected reads "1 page", and 2 of 5 reads "2 of 5
    /// pages".
    /// </summary>
    public string InfoText => HasError ? Error :
        IsLoaded ? (SelectedCount == PageCount ? $"{PageCount} page{(PageCount == 1 ? "" : "s")}" : $"{SelectedCount} of {PageCount} pages") : "Reading…";

    /// <summary>
    /// This is the only place SelectedCount changes, so call it after toggling any page's
    /// IsSelected or after editing Pages.
    /// </summary>
    public void RefreshCount() => SelectedCount = Pages.Count(p => p.IsSelected);
}
