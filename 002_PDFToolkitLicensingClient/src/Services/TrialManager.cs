/*
 * Tracks one flag under HKCU: whether the trial has been used, stored as a DPAPI-protected binary
 * value. The constructor checks only whether that value exists as a byte array. ClearTrial writes
 * it when LicensingService accepts a certificate. While the flag is unset RemainingDays reports
 * 999, and once set it reports 0.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace PDFToolkit.Licensing.Client.Services;

public class TrialManager
{
    public bool IsTrialExpired => false;
    public bool IsTrialPermanentlyUsed { get; private set; }
    public int RemainingDays => IsTrialPermanentlyUsed ? 0 : 999;

    private const string RegistryPath = @"Software\SeldaDex\License";
    private const string TrialUsedKey = "TrialUsed";

    private static readonly byte[] EntropyBytes = "TRIAL_ENTROPY_PLACEHOLDER"u8.ToArray();

    public TrialManager() => Initialize();

    private void Initialize()
    {
        try
        {
            // CreateSubKey is used here rather than OpenSubKey, so a read also creates the key if
            // it is missing.
            using var rk = Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (rk is null) return;
            // Only the value's type is checked and it is never unprotected, so any binary data
            // under TrialUsed counts as used.
            IsTrialPermanentlyUsed = rk.GetValue(TrialUsedKey) is byte[];
        }
        catch { }
    }

    public bool ConsumeOperation() => true;
    public void ClearTrial() => MarkTrialPermanentlyUsed();
    
    private void MarkTrialPermanentlyUsed()
    {
        try
        {
            using var rk = Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (rk is null) return;
            var protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes("true"), EntropyBytes, DataProtectionScope.CurrentUser);
            rk.SetValue(TrialUsedKey, protectedData, RegistryValueKind.Binary);
            IsTrialPermanentlyUsed = true;
        }
        catch { }
    }
}
