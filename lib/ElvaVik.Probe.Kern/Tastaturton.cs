namespace ElvaVik.Probe.Kern;

/// <summary>Der kurze Ton beim Antippen der Werkzeugleiste (die Glocke des Systems).</summary>
public static class Tastaturton
{
    public static void Piep(string art) => Console.Beep();
}
