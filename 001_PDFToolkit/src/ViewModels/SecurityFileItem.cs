/*
 * Holds one queued PDF's path, name and size, fixed at construction, plus the protection info and
 * processing status that the UI binds to. Setting Info or Status raises change notifications for
 * the flags derived from it, so StateText, IsProtected, NeedsPassword, IsReady and IsDone refresh
 * without setters of their own.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using PDFToolkit.Services;

namespace PDFToolkit.ViewModels
{
    /// <summary>A PDF in the Security queue.</summary>
    public partial class SecurityFileItem : ObservableObject
    {
        public SecurityFileItem(string path)
        {
            Path = path;
            // The size is read once here, and FileInfo.Length throws if the file no longer exists.
            SizeText = CompressorViewModel.FormatSize(new FileInfo(path).Length);
        }

        public string Path { get; }
        public string Name => System.IO.Path.GetFileName(Path);
        public string SizeText { get; }

        [ObservableProperty, NotifyPropertyChangedFor(nameof(StateText), nameof(IsProtected), nameof(NeedsPassword))]
        private ProtectionInfo? _info;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsReady), nameof(IsDone))]
        private SecurityFileStatus _status;

        [ObservableProperty] private string _resultText = "";
        [ObservableProperty] private string _outputPath = "";

        /// <summary>
        /// While Info is still null, the text reads "Checking…" and both protection flags are
        /// false.
        /// </summary>
        public string StateText => Info?.Summary ?? "Checking…";
        public bool IsProtected => Info?.IsEncrypted ?? false;
        public bool NeedsPassword => Info?.NeedsOpenPassword ?? false;
        public bool IsReady => Status == SecurityFileStatus.Ready;
        public bool IsDone => Status == SecurityFileStatus.Done;
    }
}
