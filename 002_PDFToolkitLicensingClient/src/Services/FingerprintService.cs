using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Management;
using System.Runtime.Versioning;
using PDFToolkit.Licensing.Client.Security;

namespace PDFToolkit.Licensing.Client.Services;

public partial class FingerprintService
{
    /// <summary>
    /// Changing this value makes previously stored IDs undecryptable, which sends every machine
    /// back to the hardware scan.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PDFToolkit|device-id|v1");

    /// <summary>Where the machine ID is stored, encrypted for the local machine.</summary>
    public static string DeviceIdPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFToolkit", "device.id");

    private string? _cached;

#pragma warning disable CA1416
    /// <summary>
    /// The stored ID, or null when the file is missing or unreadable; never throws.
    /// </summary>
    private static string? ReadStored()
    {
        try
        {
            if (!File.Exists(DeviceIdPath))
                return null;
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(DeviceIdPath), Entropy, DataProtectionScope.LocalMachine));
        }
        catch
        {
            return null;
        }
    }

    public string GetFingerprint()
    {
        // The ID is computed once per instance; later calls return the same string even if the
        // stored file changes.
        if (_cached is not null)
            return _cached;

        // Trust a stored ID without re-reading the hardware; only a machine with no stored
        // identity reaches the hardware scan, and the result is then stored.
        _cached = ReadStored() ?? Store(ComputeFromHardware());
        return _cached;
    }
#pragma warning restore CA1416

    private static string Store(string id)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DeviceIdPath)!);
            // LocalMachine scope lets any account on this machine decrypt the file, so all users
            // see the same ID.
            File.WriteAllBytes(DeviceIdPath,
                ProtectedData.Protect(Encoding.UTF8.GetBytes(id), Entropy, DataProtectionScope.LocalMachine));
        }
        catch
        {
            // Storing is best effort; the computed ID is still returned.
        }

        // The ID is returned whether or not the write succeeded, so a failed write means the
        // hardware is scanned again on the next run.
        return id;
    }

    /// <summary>
    /// Hardware-only reading.
    /// </summary>
    public static string ComputeFromHardware()
    {
        // "Unknown" is the shared failure marker from both lookups, so it is filtered out
        // alongside blanks; Distinct keeps one repeated value from counting as two signals.
        var signals = new[]
        {
            GetWmiValue("Win32_ComputerSystemProduct", "UUID"),
            GetWmiValue("Win32_BIOS", "SerialNumber"),
            GetWmiValue("Win32_Processor", "ProcessorId"),
            GetDiskSerial(),
        }.Where(s => !string.IsNullOrWhiteSpace(s) && s != "Unknown").Distinct().ToArray();

        // With fewer than two hardware signals the ID is built from machine name, user name and
        // core count instead, so it can change when the machine is renamed or a different user
        // runs it.
        if (signals.Length < 2)
        {
            signals = new[]
            {
                Environment.MachineName,
                Environment.UserName,
                Environment.ProcessorCount.ToString()
            };
        }

        return HashHelper.ComputeFingerprint(signals);
    }
#pragma warning restore CA1416

    private static string GetWmiValue(string className, string propertyName)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT " + propertyName + " FROM " + className);
            using var results = searcher.Get();
            // manual cast keeps compatibility
            foreach (ManagementObject obj in results.Cast<ManagementObject>())
            {
                var value = obj[propertyName]?.ToString()?.Trim();
                // This placeholder text is skipped so an unset firmware field is not taken as an
                // identifier.
                if (!string.IsNullOrWhiteSpace(value) && value != "To be filled by O.E.M.")
                    return value;
            }
        }
        catch
        {
            // WMI may be unavailable; fall through to environment-based identifiers
        }

        return "Unknown";
    }
#pragma warning restore CA1416

    private static string GetDiskSerial()
    {
        // First choice: the serial of disk 0.
        try
        {
            // Only the first disk instance with a non-blank serial is used; the system-drive
            // lookup runs only when this yields nothing or throws.
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0");
            using var results = searcher.Get();
            foreach (ManagementObject disk in results.Cast<ManagementObject>())
            {
                var serial = disk["SerialNumber"]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(serial))
                    return serial;
            }
        }
        catch
        {
            // Fall through to the system-drive lookup.
        }

        // Fallback: the physical disk that holds the system drive.
        try
        {
            // Only the first character of the system folder path is taken as the drive letter, so
            // the lookup assumes a path that starts with a drive letter.
            var driveLetter = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 1);
            using var partitionSearcher = new ManagementObjectSearcher(
                "ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + driveLetter + ":'} WHERE AssocClass=Win32_LogicalDiskToPartition");
            using var partitions = partitionSearcher.Get();
            foreach (ManagementObject partition in partitions.Cast<ManagementObject>())
            {
                using var driveSearcher = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
                using var drives = driveSearcher.Get();
                foreach (ManagementObject drive in drives.Cast<ManagementObject>())
                {
                    var serial = drive["SerialNumber"]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(serial))
                        return serial;
                }
            }
        }
        catch
        {
            // WMI may be unavailable.
        }

        // Both lookups failing gives "Unknown", which ComputeFromHardware discards as a signal.
        return "Unknown";
    }
}
