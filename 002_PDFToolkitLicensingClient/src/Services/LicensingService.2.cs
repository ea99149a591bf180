using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.Versioning;
using Microsoft.Win32;
using PDFToolkit.Licensing.Client.Models;

namespace PDFToolkit.Licensing.Client.Services
{
    public enum LicenseStatus
    {
        Activated,
        Trial,
        Disabled,
        Reset,
        Expired,
        TrialExpired,
        NeedsReactivation,
        Invalid,
        Blocked
    }

    /// <summary>
    /// Distinguishes a server reply from no reply or an unsupported call.
    /// </summary>
    public enum ServerOutcome
    {
        Answered,
        Unreachable,
        NotSupported
    }
}
