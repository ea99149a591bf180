using System.Text.Json.Serialization;

namespace PDFToolkit.Models
{
    /// <summary>
    /// A request, stored as JSON, naming an action and a file.
    /// </summary>
    public class NavigationRequest
    {
        /// <summary>
        /// The JSON keys are lower-case "action" and "file", whatever the property names.
        /// </summary>
        [JsonPropertyName("action")]
        public string Action { get; set; } = string.Empty;

        [JsonPropertyName("file")]
        public string FilePath { get; set; } = string.Empty;
    }
}
