namespace ElvaVik.DeviceDirectory.Client;

/// <summary>Welches Plattformbild ein Gerät bekommt, das kein eigenes Bild freigibt.</summary>
public static class Geraeteplattform
{
    /// <summary>
    /// The picture kind "mac", "linux", "laptop" or "pc": from the system ("windows", "macos",
    /// "linux") where it is known, else from words in the device's names.
    /// </summary>
    public static string Bildart(string? system, string[] namen)
    {
        var woerter = namen.SelectMany(n => n.ToLowerInvariant().Split([' ', '-', '_', '.', '\'', '’'], StringSplitOptions.RemoveEmptyEntries)).ToHashSet();
        bool Hat(params string[] w) => w.Any(woerter.Contains);
        return system switch
        {
            "macos" => "mac",
            "linux" => "linux",
            null when Hat("mac", "macbook", "imac", "macmini") => "mac",
            null when Hat("linux", "ubuntu", "debian", "fedora") => "linux",
            _ when Hat("laptop", "notebook", "macbook", "thinkpad", "surface") => "laptop",
            _ => "pc",
        };
    }
}
