namespace PDFToolkit.Services;

/// <summary>
/// Implemented by windows that can accept a dropped or double-clicked file.
/// </summary>
public interface IFileDropTarget
{
    /// <summary>
    /// Default interface member: implementers accept every file unless they override it.
    /// </summary>
    bool CanAcceptFile => true;
    void LoadFile(string filePath);
}
