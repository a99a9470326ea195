using Avalonia;
using Avalonia.Controls;
using ElvaVik.Probe.Avalonia;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

/// <summary>The session library speaks German; the App shows its steps, reasons and route in the chosen language (G1).</summary>
[Collection("Sprache")]
public sealed class BibliothekstexteApp(KontoVermittlung v) : IClassFixture<KontoVermittlung>
{
    [Fact]
    public Task Sitzung_zeigt_Schritt_Absage_Weg_und_Ende_in_der_gewaehlten_Sprache() => Oberflaeche.Laufe(async () =>
    {
        var vorher = Sprache.Kuerzel;
        var texte = new List<string?>();
        var wartet = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // This class handler sees every TextBlock text change in the App, so the list records each
        // step shown. Disposing it at the end stops the recording.
        using var mit = TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>((t, _) =>
        {
            texte.Add(t.Text);
            if (t.Text == "Waiting for the device …") wartet.TrySetResult();
        });
        try
        {
            Sprache.Setze("en");
            var (besitzer, fenster) = await Bedienung.ArbeitsfensterAsync(v);
            // Outside the account the device asks its owner, who first declines, then lets it in.
            await using var geraet = await v.StarteGeraetAsync("Büro");
            // The first answer waits until the waiting text has been shown, so that step is
            // recorded before the decline. After ten seconds WaitAsync throws instead.
            geraet.Zustimmung = async _ => { await wartet.Task.WaitAsync(TimeSpan.FromSeconds(10)); return false; };
            Bedienung.Rufe(besitzer, "DesktopVerbinde", Bedienung.Zeile(geraet, "Büro"));
            await Bedienung.Bis(() => texte.Contains("Error: Declined on the device."));
            Assert.Contains("Waiting for the device …", texte);
            Assert.Contains("Declined on the device.", texte);
            geraet.Zustimmung = _ => Task.FromResult(true);
            Bedienung.Klick(fenster, "Reconnect");
            await Bedienung.Bis(() => texte.Any(t => t?.StartsWith("Connected · via the broker · ") == true));
            // The reason is given in German, but the App must show the English text checked below.
            await geraet.BeendeSitzungenAsync("Am Gerät beendet.");
            await Bedienung.Bis(() => texte.Contains("Ended on the device."));
            fenster.Close();
        }
        finally
        {
            // The language is global, so it is put back for later tests.
            Sprache.Setze(vorher);
        }
    });
}
