// Part of the broker stand-in (see Program.cs): the desktop update offer from a folder of package files.
using System.Text.RegularExpressions;

namespace ElvaVik.Vermittlung;

public static partial class Vermittlungsdienst
{
    /// <summary>Folder of the package files the update offer serves, each named
    /// "&lt;key&gt;-&lt;version&gt;.&lt;ext&gt;", e.g. support-linux-amd64-deb-1.2.0.deb. From
    /// ELVAVIK_PAKETE, else "pakete" beside the stand-in.</summary>
    public static string Paketordner { get; set; } =
        Path.GetFullPath(Environment.GetEnvironmentVariable("ELVAVIK_PAKETE") ?? Path.Combine(AppContext.BaseDirectory, "pakete"));

    /// <summary>The desktop update offer: the newest package file held for a key, and the file.</summary>
    static void MapAktualisierung(WebApplication app)
    {
        app.MapGet("api/aktualisierung/{datei}", (string datei) =>
        {
            var neueste = (Directory.Exists(Paketordner) ? Directory.GetFiles(Paketordner) : [])
                .Select(p => (Name: Path.GetFileName(p), Fassung: Regex.Match(Path.GetFileName(p), $@"^{Regex.Escape(datei)}-(\d+(?:\.\d+){{1,3}})\.").Groups[1].Value))
                .Where(p => p.Fassung.Length > 0)
                .OrderByDescending(p => Version.Parse(p.Fassung)).FirstOrDefault();
            return neueste.Name is null
                ? Fehler(404, "keine-fassung", "Für dieses Paket liegt keine Fassung bereit.")
                : Results.Ok(new { neueste.Fassung, Datei = neueste.Name, Adresse = "api/aktualisierung/paket/" + Uri.EscapeDataString(neueste.Name) });
        });
        app.MapGet("api/aktualisierung/paket/{name}", (string name) =>
        {
            var pfad = Path.Combine(Paketordner, Path.GetFileName(name));
            return File.Exists(pfad) ? Results.File(pfad, "application/octet-stream") : Fehler(404, "keine-fassung", "Diese Paketdatei liegt nicht bereit.");
        });
    }
}
