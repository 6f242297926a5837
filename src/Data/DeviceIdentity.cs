using Microsoft.Data.Sqlite;

namespace TellaLor.Data;

/// <summary>
/// Which computer and account this process is running as.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>
    /// A short key for this machine, domain and account together, unless a
    /// test has set <see cref="MachineOverride"/>.
    /// </summary>
    public static string Load(AppDatabase db)
    {
        // A test value wins; otherwise the key is derived the same way as the portable token's
        // file name, so the two always agree.
        if (MachineOverride is not null) return MachineOverride;
        return PortablePaths.MachineKey(PortablePaths.WhoAmI);
    }

    /// <summary>Lets a test decide which machine this process is without
    /// two computers. Production never sets it.</summary>
    internal static string? MachineOverride { get; set; }
}
