namespace ElvaVik.Vermittlung;

/// <summary>Ein Gerät im Verzeichnis eines Kontos.</summary>
sealed record Geraet(string Id, string HostId, string Name, bool IsOnline);

public static partial class Vermittlungsdienst
{
    /// <summary>The device directory: the signed-in account's devices.</summary>
    static void MapGeraete(WebApplication app, Kontenbuch buch) =>
        app.MapGet("api/hosts", (HttpContext c) => Angemeldet(c, buch, (konto, _) => Results.Ok(konto.Geraete)));
}
