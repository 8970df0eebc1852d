/*
 * WindowsHwidSource.Read collects five raw identifiers: the SMBIOS UUID and CPU ProcessorId
 * through WMI, the registry MachineGuid, the system disk serial and one network adapter address.
 * Each reading is wrapped so that a failure becomes null instead of an exception.
 * HwidBuilder.Build takes a dictionary of that shape and keeps only the entries that IsUsable
 * accepts. It maps each kept key to the lowercase hex SHA-256 of the trimmed, lowercased value, so
 * the result can hold fewer keys than the input, and none at all.
 */
using System.Management;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace AlriMex.Launcher.Core;

/// <summary>
/// Raw Windows readings in, SHA256 digests per component out.
/// Unusable values are skipped; the rest are trimmed and lowercased before hashing.
/// </summary>
public static class HwidBuilder
{
    // OEM placeholder values: every machine reporting one of these would
    // cluster into one device.
    private static readonly string[] Placeholders = [
        "to be filled by o.e.m.", "default string", "none", "unknown",
        "system serial number", "not specified",
        "ffffffff-ffff-ffff-ffff-ffffffffffff",
        "00000000-0000-0000-0000-000000000000",
        "03000200-0400-0500-0006-000700080009",
        "123456789", "0", "00-00-00-00-00-00",
    ];

    /// <summary>
    /// Values are normalised before the length and placeholder checks, so "  NONE " is rejected
    /// just like "none".
    /// </summary>
    public static bool IsUsable(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var v = raw.Trim().ToLowerInvariant();
        if (v.Length < 4 || Placeholders.Contains(v)) return false;
        // This rejects values made only of '0', '-' and 'f', whatever their length: "ffff-0000"
        // fails, while "a000-0000" passes because of the 'a'.
        return v.Any(c => c != '0' && c != '-' && c != 'f');
    }

    /// <summary>
    /// Keys with unusable values are left out, not mapped to an empty digest. Readings that differ
    /// only in case or surrounding whitespace hash identically because the normalisation matches
    /// IsUsable. The null-forgiving operator holds because IsUsable returns false for null.
    /// </summary>
    public static Dictionary<string, string> Build(IReadOnlyDictionary<string, string?> raw)
    {
        var digests = new Dictionary<string, string>();
        foreach (var (key, value) in raw)
        {
            if (!IsUsable(value)) continue;
            digests[key] = Hashing.Sha256Hex(value!.Trim().ToLowerInvariant());
        }
        return digests;
    }
}

public sealed class WindowsHwidSource : IHwidSource
{
    /// <summary>
    /// The result always carries all five keys; a missing or failed reading appears as a null
    /// value, which Build later drops.
    /// </summary>
    public IReadOnlyDictionary<string, string?> Read() => new Dictionary<string, string?>
    {
        ["smbios"] = Safe(() => Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID")),
        ["machineGuid"] = Safe(() =>
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")?.GetValue("MachineGuid") as string),
        ["disk"] = Safe(SystemDiskSerial),
        ["mac"] = Safe(PrimaryMac),
        ["cpu"] = Safe(() => Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId")),
    };

    /// <summary>
    /// Any exception is swallowed, so a WMI, registry or network failure for one component does not
    /// stop the other readings.
    /// </summary>
    private static string? Safe(Func<string?> read)
    {
        try { return read(); } catch { return null; }
    }

    /// <summary>
    /// Only the first returned object is read; no results, or a null property, gives null.
    /// </summary>
    private static string? Wmi(string query, string property)
    {
        using var searcher = new ManagementObjectSearcher(query);
        foreach (ManagementBaseObject obj in searcher.Get())
            return obj[property]?.ToString();
        return null;
    }

    /// <summary>Serial of the disk drive hosting the system volume.</summary>
    private static string? SystemDiskSerial()
    {
        // "C:\Windows\System32" gives the root "C:\", trimmed to "C:", which is the form that
        // Win32_LogicalDisk.DeviceID takes in the query below.
        var systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        using var partitions = new ManagementObjectSearcher(
            @"ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + systemDrive + "'} WHERE AssocClass=Win32_LogicalDiskToPartition");
        // Walks logical disk to partition to physical drive and returns the serial of the first
        // drive found. A partition with no associated drive is skipped, and null is returned when
        // nothing matches.
        foreach (ManagementObject partition in partitions.Get())
        {
            using var drives = new ManagementObjectSearcher(
                @"ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] +
                @"'} WHERE AssocClass=Win32_DiskDriveToDiskPartition");
            foreach (ManagementBaseObject drive in drives.Get())
                return drive["SerialNumber"]?.ToString()?.Trim();
        }
        return null;
    }

    /// <summary>
    /// Keeps Ethernet and Wi-Fi adapters whose description lacks "virtual", "vpn" or "vmware" in
    /// any case. Adapters that are up sort first, because true orders before false when descending.
    /// Ties are broken by the ordinal address string so the pick is repeatable. The first non-empty
    /// address, as unseparated hex digits, is returned.
    /// </summary>
    private static string? PrimaryMac() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
        .Where(n => !n.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase)
                 && !n.Description.Contains("vpn", StringComparison.OrdinalIgnoreCase)
                 && !n.Description.Contains("vmware", StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up)
        .ThenBy(n => n.GetPhysicalAddress().ToString(), StringComparer.Ordinal)
        .Select(n => n.GetPhysicalAddress().ToString())
        .FirstOrDefault(m => m.Length > 0);
}
