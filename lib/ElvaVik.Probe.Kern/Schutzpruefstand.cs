namespace ElvaVik.Probe.Kern;

/// <summary>Wie lange die Person am geteilten Gerät den Freigabeknopf halten muss.</summary>
public static class Oberflaechenschutz
{
    public static readonly TimeSpan Haltezeit = TimeSpan.FromSeconds(3);
}

/// <summary>
/// Der Bildschutz am geteilten Gerät: was er meldet und ob die Person vor Ort das verborgene Bild
/// freigibt, indem sie den Knopf <see cref="Oberflaechenschutz.Haltezeit"/> lang hält. Jeder Druck hat
/// sein Zeichen; bestätigt oder abgebrochen wird nur der laufende.
/// </summary>
public sealed class Schutzpruefstand(string kennung, Schutzmeldung meldung, bool bereit)
{
    private string? _druck;
    private long _seit;

    /// <summary>The ID of the shared device.</summary>
    public string Kennung => kennung;
    public Schutzmeldung Meldung => meldung;
    /// <summary>Whether a hold can start.</summary>
    public bool Bereit => bereit;
    public bool Freigegeben { get; private set; }
    /// <summary>How often someone tried to type while the protection held.</summary>
    public int Eingabeversuche { get; private set; }

    public bool PruefungAusfuehren(string druck)
    {
        if (!bereit) return false;
        (_druck, _seit) = (druck, Environment.TickCount64);
        return true;
    }

    /// <summary>Ends the hold of this press; it releases the picture when it lasted the hold time.</summary>
    public bool PruefungBestaetigen(string druck)
    {
        if (druck != _druck) return false;
        Freigegeben |= GehaltenSeitMilliSekunden() >= Oberflaechenschutz.Haltezeit.TotalMilliseconds;
        _druck = null;
        return Freigegeben;
    }

    public bool PruefungAbbrechen(string druck)
    {
        if (druck != _druck) return false;
        _druck = null;
        return true;
    }

    /// <summary>The milliseconds the running press is held; null without one.</summary>
    public double? GehaltenSeitMilliSekunden() => _druck is null ? null : Environment.TickCount64 - _seit;

    /// <summary>True while the picture is hidden and not released.</summary>
    public bool Blockiert() => meldung.Gesperrt && !Freigegeben;

    public void EingabeVersuch() => Eingabeversuche++;
}
