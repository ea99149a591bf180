/*
 * Holds one listed PDF's path and the state of its latest watermark run, raising change
 * notifications so bound views update; a Status change also notifies the derived IsWaiting and
 * IsDone flags. ColorChoice pairs a display name with a colour and a brush built once from it.
 */
using System.IO;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PDFToolkit.ViewModels;

public partial class WatermarkFileItem : ObservableObject
{
    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsWaiting), nameof(IsDone))]
    private WatermarkFileStatus _status = WatermarkFileStatus.Waiting;

    public bool IsWaiting => Status == WatermarkFileStatus.Waiting;
    public bool IsDone => Status == WatermarkFileStatus.Done;

    [ObservableProperty] private int _progress;
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private string _outputPath = "";

    public WatermarkFileItem(string path) => Path = path;
}

public sealed record ColorChoice(string Name, System.Windows.Media.Color Color)
{
    public SolidColorBrush Brush { get; } = new(Color);
}
