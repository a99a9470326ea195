namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Ein Gerät im Verzeichnis des Kontos.</summary>
public sealed partial class DirectoryHost
{
    /// <summary>The directory's key of the entry (the profile's "DirectoryId").</summary>
    public string Id { get; init; } = "";
    public string HostId { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsOnline { get; init; }
}
