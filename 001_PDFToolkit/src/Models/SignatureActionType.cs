/*
 * Kinds of edits to a placed signature, plus the colour choices a signature can take.
 */
namespace PDFToolkit.Models;

public enum SignatureActionType
{
    Place,
    Move,
    Resize,
    Rotate,
    Delete,
    ColorChange,
    Duplicate
}

public enum SignatureColor
{
    Original,
    Black,
    DarkBlue,
    RoyalBlue,
    Blue,
    Red
}
