/*
 * Declares delegate types for custom resize and rotate events, each with its own event-args type.
 */
namespace PDFToolkit.Views.Splitter
{
    // ── Custom events ──────────────────────────────────────────────────────────

    public delegate void ResizeEventHandler(object sender, ResizeEventArgs e);

    public delegate void RotateEventHandler(object sender, RotateEventArgs e);
}
