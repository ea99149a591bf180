/*
 * JSON shapes for talking to the licensing server: a signed certificate, a heartbeat request, and
 * a device lookup request with its response. Each property has an explicit JsonPropertyName, so
 * the camelCase wire names hold whatever naming policy the serializer uses. String members default
 * to empty rather than null.
 */
using System;
using System.Text.Json.Serialization;

namespace PDFToolkit.Licensing.Client.Models
{
    public class CertificateData
    {
        [JsonPropertyName("licenseId")]
        public Guid LicenseId { get; set; }

        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("fingerprint")]
        public string Fingerprint { get; set; } = string.Empty;

        [JsonPropertyName("edition")]
        public string Edition { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 1 when the JSON has no maxDevices, because the deserializer leaves missing
        /// properties at their initializer values.
        /// </summary>
        [JsonPropertyName("maxDevices")]
        public int MaxDevices { get; set; } = 1;

        [JsonPropertyName("issuedAt")]
        public DateTime IssuedAt { get; set; }

        [JsonPropertyName("expireDate")]
        public DateTime ExpireDate { get; set; }

        [JsonPropertyName("signature")]
        public string Signature { get; set; } = string.Empty;
    }

    public class HeartbeatRequest
    {
        [JsonPropertyName("licenseKey")]
        public string LicenseKey { get; set; } = string.Empty;

        [JsonPropertyName("fingerprint")]
        public string Fingerprint { get; set; } = string.Empty;

        [JsonPropertyName("appVersion")]
        public string AppVersion { get; set; } = string.Empty;

        /// <summary>
        /// The initializer stamps the UTC time at which the object is built; assign it to send
        /// another moment.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    }

    public class CheckDeviceRequest
    {
        [JsonPropertyName("fingerprint")]
        public string Fingerprint { get; set; } = string.Empty;
    }

    public class CheckDeviceResponse
    {
        [JsonPropertyName("found")]
        public bool Found { get; set; }

        /// <summary>
        /// Nullable, so if the response leaves out status, licenseKey or expireDate they come back
        /// as null instead of empty or default values.
        /// </summary>
        [JsonPropertyName("status")]
        public string? Status { get; set; }

        [JsonPropertyName("licenseKey")]
        public string? LicenseKey { get; set; }

        [JsonPropertyName("expireDate")]
        public DateTime? ExpireDate { get; set; }
    }
}
