/*
 * Describes one signature placed on a page: its own id, the image it shows, its page, position and
 * size as fractions of the page, image aspect ratio, colour and rotation. Clone copies all of
 * these and, unless asked to keep it, gives the copy a fresh id.
 */
using System;

namespace PDFToolkit.Models
{
    public class SignatureItem
    {
        /// <summary>
        /// Format "N" gives 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string ImageId { get; set; } = string.Empty;
        public int PageNumber { get; set; }

        // Normalized position and size (0-1 relative to page dimensions)
        public double NormalizedLeft { get; set; }
        public double NormalizedTop { get; set; }
        public double NormalizedWidth { get; set; }
        public double NormalizedHeight { get; set; }

        /// <summary>
        /// Defaults to 1.0, a square image, until set.
        /// </summary>
        public double ImageAspect { get; set; } = 1.0;
        public SignatureColor Color { get; set; }
        public float Rotation { get; set; }

        /// <summary>
        /// With keepId false, the default, the copy gets a new id; keepId true keeps the same id.
        /// </summary>
        public SignatureItem Clone(bool keepId = false) => new()
        {
            Id = keepId ? Id : Guid.NewGuid().ToString("N"),
            PageNumber = PageNumber,
            NormalizedLeft = NormalizedLeft,
            NormalizedTop = NormalizedTop,
            NormalizedWidth = NormalizedWidth,
            NormalizedHeight = NormalizedHeight,
            Color = Color,
            Rotation = Rotation,
            ImageId = ImageId,
            ImageAspect = ImageAspect
        };
    }
}
