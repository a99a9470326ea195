// Part of the device stand-in (see Program.cs): its family side, the accounts that added it and the guardian's disconnect.
namespace ElvaVik.Geraet;

/// <summary>
/// The device's family side: it reports the protection notices of its sessions to the broker, so that the
/// guardians get an alarm, and ends its sessions when a guardian asks from an alarm.
/// </summary>
public sealed partial class Geraetedienst
{
    partial void FamilieAnmelden() => Antworten["familie-trennen"] = async _ =>
    {
        await BeendeSitzungenAsync("Vom Schutzengel getrennt.");
        await FamilieMeldeSchutzAsync("getrennt");
    };

    /// <summary>A sensitive notice counts only while a session is open; any other ends the alarm.</summary>
    async Task FamilieMeldeSchutzAsync(string grund)
    {
        if (grund is "bankfenster" or "kennwortfeld" && !OffeneSitzungen.Any()) return;
        try
        {
            await Hub.SchutzMeldenAsync(grund);
        }
        catch (Exception ex)
        {
            Drucke($"Schutzmeldung an die Vermittlung fehlgeschlagen: {ex.Message}");
        }
    }
}
