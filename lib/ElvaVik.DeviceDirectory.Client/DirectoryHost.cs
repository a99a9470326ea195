namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Ein Gerät im Verzeichnis des Kontos.</summary>
public sealed partial class DirectoryHost
{
    /// <summary>The directory's key of the entry (the profile's "DirectoryId").</summary>
    public string Id { get; init; } = "";
    /// <summary>The device's 9-digit ID.</summary>
    public string HostId { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsOnline { get; init; }
    /// <summary>The version of the device's program, and of its update service (empty: it updates itself
    /// another way).</summary>
    public string HostFassung { get; init; } = "";
    public string DienstFassung { get; init; } = "";
    /// <summary>UTC of the last sign of life; <see cref="DateTime.MinValue"/> when none came yet.</summary>
    public DateTime LastHeartbeat { get; init; }
    /// <summary>Since when the device sleeps (UTC); null while it is awake or unknown.</summary>
    public DateTime? SchlaeftSeit { get; init; }
    /// <summary>Load, memory, battery and uptime from the last heartbeat.</summary>
    public Geraetezustand? Zustand { get; init; }
    /// <summary>Addresses the device can be reached at directly; empty when only the hub reaches it.</summary>
    public IReadOnlyList<string> SecureUrls { get; init; } = [];
    public IReadOnlyList<string> Urls { get; init; } = [];
}

/// <summary>Was ein Gerät mit seinem Herzschlag über sich meldet; null, wo es nichts weiß.</summary>
public sealed record Geraetezustand(double? Cpu, double? RamProzent, double? Akku, bool? AmNetz, double? LaufzeitStunden);
