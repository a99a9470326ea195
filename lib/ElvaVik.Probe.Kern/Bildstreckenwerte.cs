namespace ElvaVik.Probe.Kern;

/// <summary>Eine Protokollzeile über die Bildstrecke: was gemessen wird, die Fassung, die Werte.</summary>
public static class Bildstreckenwerte
{
    public static string Diagnose(string titel, Version? fassung, string werte) => $"{titel} · Fassung {fassung} · {werte}";
}
