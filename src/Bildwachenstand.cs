namespace ElvaVik.Probe.Avalonia;

public interface ILiveDekoder : IDisposable
{
    void Dekodiere(byte[] paket, long zeitUs);
    void Zuruecksetzen() { }
}

sealed class Bildwachenstand
{
    readonly object _schloss = new();
    bool _wartet;
    long _seit, _eingang, _ausgang, _eingriff;
    int _bilder;

    internal void Eingang(long jetzt)
    {
        lock (_schloss)
        {
            // A new waiting window starts when none is open or input paused for 2.5 s.
            if (!_wartet || jetzt - _eingang >= 2500) { _seit = jetzt; _bilder = 0; _wartet = true; }
            _eingang = jetzt;
            if (_bilder < int.MaxValue) _bilder++;
        }
    }
    internal void Ausgang(long jetzt)
    {
        lock (_schloss) { _ausgang = jetzt; _wartet = false; _bilder = 0; }
    }
    internal bool VersucheEingriff(long jetzt, out long ohneAusgabeMs, out int bilder)
    {
        lock (_schloss)
        {
            ohneAusgabeMs = Math.Max(0, jetzt - Math.Max(_seit, _ausgang)); bilder = _bilder;
            // An intervention needs at least two waiting frames and input within the last second.
            // It also needs 2.5 s without output and 3 s since the last one. Steady input from a
            // clock value t well above 3000 gives interventions at t+2500, then t+5500.
            if (!_wartet || _bilder < 2 || jetzt - _eingang >= 1000 || jetzt - Math.Max(_seit, _eingriff) < 2500 || jetzt - _eingriff < 3000) return false;
            _eingriff = jetzt; return true;
        }
    }
}
