/*
 * Zoom choices: a custom level, fit to width, or fit the page.
 */
namespace PDFToolkit.ViewModels.Splitter;

public enum ZoomMode { Custom, FitWidth, FitPage }
