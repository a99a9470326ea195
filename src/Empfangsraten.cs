/*
 * Turns two successive cumulative receive readings into a bitrate in Mbit/s and a frame rate per
 * second.
 */
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Probe.Avalonia;

internal sealed class Empfangsraten
{
    private (WebRtcVideoReceiver.Empfangsmesswerte Daten, double Sekunden)? _vorher;

    internal (double MbitProSekunde, double BilderProSekunde)? Messe(
        WebRtcVideoReceiver.Empfangsmesswerte? daten, double sekunden)
    {
        (WebRtcVideoReceiver.Empfangsmesswerte Daten, double Sekunden)? vorher = _vorher;
        // A reading without packets or with a non-finite time clears the baseline, so the next
        // call also returns null.
        _vorher = daten is { Pakete: > 0 } && double.IsFinite(sekunden) ? (daten.Value, sekunden) : null;
        // Gaps under 0.25 s or falling counters give null, but the new reading still becomes the
        // baseline.
        if (_vorher is not { } messung || vorher is not { } voriger
            || messung.Sekunden - voriger.Sekunden < 0.25
            || messung.Daten.EmpfangeneBytes < voriger.Daten.EmpfangeneBytes
            || messung.Daten.GelieferteBilder < voriger.Daten.GelieferteBilder)
        {
            return null;
        }

        // Example: 500000 more bytes and 30 more frames over 0.5 s give 8 Mbit/s and 60 frames/s.
        return ((messung.Daten.EmpfangeneBytes - voriger.Daten.EmpfangeneBytes) * 8d
            / (messung.Sekunden - voriger.Sekunden) / 1e6,
            (messung.Daten.GelieferteBilder - voriger.Daten.GelieferteBilder)
            / (messung.Sekunden - voriger.Sekunden));
    }
}
