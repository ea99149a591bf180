/*
 * Observable view-model state for one image file: its path and name, size text, thumbnail,
 * rotation, list position and an error message.
 */
using System.IO;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PDFToolkit.ViewModels;

public partial class ImageItem : ObservableObject
{
    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// Reads the file size at construction, so the path must point to an existing file at that
    /// moment.
    /// </summary>
    public ImageItem(string path) { Path = path; InfoText = CompressorViewModel.FormatSize(new FileInfo(path).Length); }

    [ObservableProperty] private BitmapSource? _thumbnail;

    [ObservableProperty] private int _rotation;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string _error = "";
    public bool HasError => Error.Length > 0;

    [ObservableProperty] private int _index;
    [ObservableProperty] private string _infoText = "";
}
