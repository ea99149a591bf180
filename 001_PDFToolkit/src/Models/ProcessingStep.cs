namespace PDFToolkit.Models;

/// <summary>The step currently highlighted in the five-step progress rail at the top of the split window.</summary>
public enum ProcessingStep
{
    /// <summary>
    /// Member order follows the rail, from left to right.
    /// </summary>
    Idle,
    Uploaded,
    Processing,
    Processed,
    Placing
}
