namespace ElvaVik.Probe.Kern;

/// <summary>
/// Zeigt, wo der Zeiger des Geräts steht. Solange die eigene Bewegung noch frisch ist
/// (<c>eigeneBewegungBis</c>), bleibt der eigene Zeiger stehen, damit die verspätete Meldung ihn
/// nicht zurückzieht.
/// </summary>
public sealed class ZeigerRueckmeldung(Action<Action> ui, Action<(double, double)?> setze, Func<bool> gilt,
    Func<DateTime> jetzt, Func<DateTime>? eigeneBewegungBis)
{
    public void Empfange(double x, double y) => ui(() =>
    {
        if (gilt() && (eigeneBewegungBis is null || jetzt() >= eigeneBewegungBis()))
            setze((x, y));
    });
}
