namespace PDFToolkit.Services;

/// <summary>
/// One page of the Organizer's output. A null SourcePath marks a blank page of WidthPts ×
/// HeightPts; for a source page the size is not used. Rotation is added clockwise on top of the
/// page's own.
/// </summary>
public sealed record OrganizerEntry(string? SourcePath, int SourcePage, int Rotation, double WidthPts, double HeightPts);
