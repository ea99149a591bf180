namespace PDFToolkit.Utils
{
    /// <summary>
    /// Success is a separate level so a finished run can be told apart from plain info.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Success
    }
}
