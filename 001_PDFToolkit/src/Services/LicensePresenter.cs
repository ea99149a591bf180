using PDFToolkit.Licensing.Client.Services;

namespace PDFToolkit.Services;

/// <summary>
/// All the words in the licence badge. Everything reads from App.License, so
/// whatever the server says about an invoice or an expiry shows up here
/// without anything being stored locally.
/// </summary>
public static class LicensePresenter
{
    public sealed record View(
        string Color,        // hex colour
        string Label,        // the badge text
        string Detail,       // the panel line
        string? Action);     // the button caption; null when there is no action

    public static View Describe(LicensingService l)
    {
        // Active is handled first because its wording depends on offline days and expiry; the
        // other statuses map straight to a fixed view.
        if (l.Status == LicenseStatus.Activated)
        {
            // An empty or missing edition shows as "Licensed".
            var edition = l.Certificate?.Edition is { Length: > 0 } e ? e : "Licensed";

            // The offline warning wins over the expiry warning; with 3 days left offline it reads
            // "Connect within 3 day(s)".
            if (l.IsOffline && l.OfflineDaysLeft <= 3)
                return new View("#FBBF24", "Licensed · offline",
                                $"Connect within {l.OfflineDaysLeft} day(s)", null);

            // DaysUntilExpiry may be null, which skips this branch; 1 or less (including 0 or
            // negative) reads "Expires today", 14 reads "Expires in 14 days".
            if (l.DaysUntilExpiry is int days && days <= 14)
                return new View("#FBBF24",
                                days <= 1 ? "Expires today" : $"Expires in {days} days",
                                edition, "Renew");

            return new View("#4ADE80", "Licensed", edition, null);
        }

        // Any status not listed here, including none yet, shows the free trial badge.
        return l.Status switch
        {
            LicenseStatus.Expired =>
                new View("#F87171", "License expired", "Free mode", "Renew"),

            LicenseStatus.Disabled =>
                new View("#F87171", "License suspended", "Contact support", "Check again"),

            LicenseStatus.Blocked =>
                new View("#F87171", "Device blocked", "Contact support", "Check again"),

            LicenseStatus.Reset =>
                new View("#FBBF24", "Device released", "Enter your key again", "Activate"),

            LicenseStatus.NeedsReactivation =>
                new View("#FBBF24", "Verification needed",
                         l.IsOffline ? "Connect to the internet" : "Re-activate", "Check again"),

            _ => new View("#FBBF24", "Free trial", "", "Activate")
        };
    }
}
