namespace ElvaVik.Probe.Avalonia;

public static partial class Sprache
{
    /// <summary>Fills the translation tables; each language stands in its own file.</summary>
    static Sprache()
    {
        Englisch = TexteEnglisch();
        Spanisch = TexteSpanisch();
        Franzoesisch = TexteFranzoesisch();
        Italienisch = TexteItalienisch();
        Niederlaendisch = TexteNiederlaendisch();
        Polnisch = TextePolnisch();
        Schwedisch = TexteSchwedisch();
        Ukrainisch = TexteUkrainisch();
        Wienerisch = TexteWienerisch();
    }
}
