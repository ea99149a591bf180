/*
 * A license certificate cached on the client, with times for its last validation, online contact
 * and local check, from which it works out expiry and a seven-day offline allowance.
 */
using System;
using PDFToolkit.Licensing.Client.Services;

namespace PDFToolkit.Licensing.Client.Models
{
    /// <summary>
    /// Locally cached license certificate.
    /// </summary>
    public class LicenseCertificate
    {
        public Guid LicenseId { get; set; }
        public string LicenseKey { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string Edition { get; set; } = "Standard";
        public int MaxDevices { get; set; } = 1;
        public DateTime IssuedAt { get; set; }
        public DateTime ExpireDate { get; set; }
        public byte[] Signature { get; set; } = Array.Empty<byte>();

        public DateTime LastValidated { get; set; } = DateTime.MinValue;
        public DateTime LastOnline { get; set; } = DateTime.MinValue;

        public DateTime LastLocalCheck { get; set; } = DateTime.MinValue;

        /// <summary>
        /// ExpireDate goes through LicensingService.AsUtc before it is compared with the current
        /// UTC time.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > LicensingService.AsUtc(ExpireDate);
        public int OfflineDaysRemaining => GetOfflineDaysRemaining();

        private int GetOfflineDaysRemaining()
        {
            // A certificate that was never validated (still MinValue) gets the full 7 days.
            if (LastValidated == DateTime.MinValue) return 7;
            var daysSince = (DateTime.UtcNow - LastValidated).TotalDays;
            // Elapsed days are truncated, so after 2.9 days the result is 7 - 2 = 5, and from 7
            // days on it stays at 0.
            return Math.Max(0, 7 - (int)daysSince);
        }
    }
}
