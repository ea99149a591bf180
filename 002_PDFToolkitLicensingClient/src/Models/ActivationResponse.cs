/*
 * JSON shapes exchanged with the licensing server: the activation request the client sends, and
 * the replies to activation, validation and deactivation. The JsonPropertyName strings fix the
 * wire names, so renaming a C# property is harmless but editing a string breaks the mapping.
 * Success on the status-based replies is worked out on the client from the status text.
 */
using System.Text.Json.Serialization;

namespace PDFToolkit.Licensing.Client.Models;

public class ActivationRequest
{
    [JsonPropertyName("licenseKey")] public string LicenseKey { get; set; } = string.Empty;
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = string.Empty;
    [JsonPropertyName("appVersion")] public string AppVersion { get; set; } = string.Empty;
    /// <summary>
    /// Holds the UTC moment the request object was built unless the caller overwrites it.
    /// </summary>
    [JsonPropertyName("timestamp")] public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}

public class ActivationResponse
{
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    /// <summary>
    /// Falls back to 1 when the reply has no maxSeats, whereas ActiveSeats falls back to 0.
    /// </summary>
    [JsonPropertyName("maxSeats")] public int MaxSeats { get; set; } = 1;
    [JsonPropertyName("activeSeats")] public int ActiveSeats { get; set; }
    [JsonPropertyName("message")] public string? ServerMessage { get; set; }
    [JsonPropertyName("certificate")] public string? Certificate { get; set; }
    [JsonPropertyName("certificateData")] public CertificateData? CertificateData { get; set; }
    /// <summary>
    /// The match is exact and case-sensitive, so any other status counts as failure, including the
    /// empty default when the field is missing.
    /// </summary>
    public bool IsSuccess => Status == "activated" || Status == "ok";
}

public class ValidationResponse
{
    [JsonPropertyName("valid")] public bool Valid { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("forceCheck")] public bool ForceCheck { get; set; }
    /// <summary>
    /// These stay null when the server omits them, and the service then reads them as unchanged
    /// rather than as zero.
    /// </summary>
    [JsonPropertyName("expireDate")] public DateTime? ExpireDate { get; set; }
    [JsonPropertyName("maxSeats")] public int? MaxSeats { get; set; }
}

public class DeactivationResponse
{
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("message")] public string? Message { get; set; }
    /// <summary>
    /// Only "deactivated" and "ok" count as success.
    /// </summary>
    public bool IsSuccess => Status == "deactivated" || Status == "ok";
}
