namespace ElvaVik.Probe.Avalonia;

/// <summary>Der Familienlink, der die Einstellungen beim Familienbereich öffnet.</summary>
public static class Familienlink
{
    private const string Link = "elvavik://familie";

    /// <summary>
    /// True for "elvavik://familie" in any letter case, also with the one trailing slash an OS may
    /// add; any other path, query or scheme is not the family link.
    /// </summary>
    public static bool IstGueltig(string link) =>
        link.Equals(Link, StringComparison.OrdinalIgnoreCase)
        || link.Equals(Link + "/", StringComparison.OrdinalIgnoreCase);
}
