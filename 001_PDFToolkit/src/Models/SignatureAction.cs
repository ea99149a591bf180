/*
 * Records one change to a placed signature: its kind, the signature's state before and after, the
 * signature's id and page, and optional child actions for a compound change. Description returns
 * CustomDescription when it is non-empty and otherwise a fixed text chosen by Type, with "Modify
 * signature" for any value not listed.
 */
using System.Collections.Generic;

namespace PDFToolkit.Models
{
    public class SignatureAction
    {
        public SignatureActionType Type { get; set; }
        public SignatureItem? PreviousState { get; set; }
        public SignatureItem? NewState { get; set; }
        public string? SignatureId { get; set; }
        public int PageNumber { get; set; }
        public List<SignatureAction>? Children { get; set; }
        public string? CustomDescription { get; set; }

        public string Description => !string.IsNullOrEmpty(CustomDescription) ? CustomDescription : Type switch
        {
            SignatureActionType.Place => "Place signature",
            SignatureActionType.Move => "Move signature",
            SignatureActionType.Resize => "Resize signature",
            SignatureActionType.Rotate => "Rotate signature",
            SignatureActionType.Delete => "Delete signature",
            SignatureActionType.ColorChange => "Change signature color",
            SignatureActionType.Duplicate => "Duplicate signature",
            _ => "Modify signature"
        };
    }
}
