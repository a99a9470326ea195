using System.Runtime.InteropServices;

namespace ElvaVik.Codec.OpenH264;

/// <summary>
/// Findet die OpenH264-Bibliothek des Systems (Debian: Paket libopenh264-7). Aus dem Netz wird
/// nichts geladen.
/// </summary>
public static class OpenH264Beschaffung
{
    private const string Name = "libopenh264.so.7";

    public sealed record Ergebnis(bool Erfolg, string? Pfad, string Meldung);

    public static Task<Ergebnis> StelleSicherAsync()
    {
        // dlopen searches the system's library folders and LD_LIBRARY_PATH.
        if (!NativeLibrary.TryLoad(Name, out IntPtr bibliothek))
            return Task.FromResult(new Ergebnis(false, null,
                Name + " fehlt. Bitte das Paket libopenh264-7 installieren; ohne es bleibt das Bild leer."));
        NativeLibrary.Free(bibliothek);
        return Task.FromResult(new Ergebnis(true, Name, Name + " vom System geladen."));
    }
}
