/*
 * Checks RSA SHA-256 PKCS#1 signatures against an embedded public key and an optional extra key.
 * VerifyCertificate rebuilds the signed bytes from a certificate's fields, while VerifyText checks
 * a base64 signature over arbitrary text. Both try the keys in order and return true on the first
 * match. A key that fails to parse, or a bad signature, gives false rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PDFToolkit.Licensing.Client.Models;

namespace PDFToolkit.Licensing.Client.Security;

public static class CertificateSigner
{
    /// <summary>
    /// Only a modulus and an exponent, so this key can verify signatures but cannot create them.
    /// </summary>
    private const string ProductionKeyXml = "<RSAKeyValue><Modulus>wFDo6FASrEfm6LzfWvZpLEO1lYOXkTlhEITI0r0KI5tNEq1lrw6ok6QicPhfq45yjLza0kCjNQ9zg5KgzDLbx9sZNIXau/FP8sk5V5Niedr6AplTI1xxcEnKe6KbBkqyz9Zy8HI5JK+4U3IZXgAUV934fTg64hjT2q1Px8qcVbqNBI/+kgdJHFdpwA8aJyHwJQ+HLCS3C2cZ+34UT9L11nSZtrKObQDOOzcqOgbqogYGULHYZH62urN06/egQaNcKf3z5RyjIFpfpiVPUTg2meKTlYK03zDvQd0T/zYD5nr0d3zIRzuEdPdIvuJDn7XQ46ArXoDYIhakTcJw3LT55Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// When set, this key is tried before the production key; when null, only TrustedKeys are used.
    /// </summary>
    public static string? AdditionalTrustedKeyXml { get; set; }
    
    private static readonly string[] TrustedKeys = new[]
    {
        ProductionKeyXml,
    };

    public static bool VerifyCertificate(LicenseCertificate certificate)
    {
        if (certificate.Signature is null || certificate.Signature.Length == 0)
            return false;

        var payload = Encoding.UTF8.GetBytes(SerializePayload(certificate));
        // The key list is rebuilt on each call, so a change to AdditionalTrustedKeyXml applies to
        // the next verification.
        foreach (var xml in AdditionalTrustedKeyXml is null ? TrustedKeys : [AdditionalTrustedKeyXml, ProductionKeyXml])
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(xml);
                if (rsa.VerifyData(payload, certificate.Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return true;
            }
            catch (CryptographicException) { }
        }
        return false;
    }

    public static bool VerifyText(string text, string base64Signature)
    {
        if (string.IsNullOrEmpty(base64Signature)) return false;

        byte[] sig;
        // Malformed base64 is reported as an unverified signature rather than thrown.
        try { sig = Convert.FromBase64String(base64Signature); }
        catch (FormatException) { return false; }

        var payload = Encoding.UTF8.GetBytes(text);
        foreach (var xml in AdditionalTrustedKeyXml is null ? TrustedKeys : [AdditionalTrustedKeyXml, ProductionKeyXml])
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(xml);
                if (rsa.VerifyData(payload, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return true;
            }
            catch (CryptographicException) { }
        }
        return false;
    }

    /// <summary>
    /// The signed bytes are exactly this JSON, so field order, names and the serializer's DateTime
    /// format must match what the signer used; reordering or adding a field fails every existing
    /// signature. Signature and the Last* timestamps are left out, so updating them does not
    /// invalidate a certificate.
    /// </summary>
    public static string SerializePayload(LicenseCertificate cert) => JsonSerializer.Serialize(new
    {
        cert.LicenseId,
        cert.LicenseKey,
        cert.Fingerprint,
        cert.IssuedAt,
        cert.ExpireDate,
        cert.Edition,
        cert.MaxDevices
    });
}
