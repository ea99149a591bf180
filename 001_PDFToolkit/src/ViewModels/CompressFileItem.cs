using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PDFToolkit.ViewModels;

/// <summary>A PDF in the Compressor queue.</summary>
public partial class CompressFileItem : ObservableObject
{
    public CompressFileItem(string path)
    {
        Path = path;
        // Read once when the item is built; throws for a file that can't be read, and the caller
        // skips it.
        OriginalSize = new FileInfo(path).Length;
    }

    public string Path { get; }
    /// <summary>
    /// Fully qualified because the Path property shadows System.IO.Path inside this class.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path);
    public long OriginalSize { get; }
    public string SizeText => CompressorViewModel.FormatSize(OriginalSize);

    /// <summary>
    /// IsFinished is computed from Status, so it is announced with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFinished))]
    private CompressFileStatus _status = CompressFileStatus.Waiting;

    [ObservableProperty] private int _progress;
    [ObservableProperty] private string _resultText = "";
    [ObservableProperty] private string _detailText = "";
    [ObservableProperty] private string _outputPath = "";
    [ObservableProperty] private long _compressedSize;

    /// <summary>True once the file has an output to open (Done or AlreadyOptimized).</summary>
    public bool IsFinished => Status is CompressFileStatus.Done or CompressFileStatus.AlreadyOptimized;
}
