using Avalonia;
using Avalonia.Controls;
using ElvaVik.Geraet;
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
        using var mit = TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>((t, _) =>
        {
            texte.Add(t.Text);
            if (t.Text == "Waiting for the device …") wartet.TrySetResult();
        });
        try
        {
            Sprache.Setze("en");
            App.Desktop = true;
            App.Vermittlung = v.Adresse;
            App.LiveDekoder ??= bild => new DesktopDekoder(bild);
            var (katalog, konto) = await v.NeuesKontoAsync();
            var besitzer = new App();
            Bedienung.Setze(besitzer, "_katalog", katalog);
            Bedienung.Setze(besitzer, "_konto", konto);
            var fenster = new Window { Width = 900, Height = 700, Content = Bedienung.Rufe(besitzer, "DesktopArbeitsplatz") };
            fenster.Show();
            // Outside the account the device asks its owner, who first declines, then lets it in.
            await using var geraet = await Geraetedienst.StarteAsync(App.Vermittlung, Directory.CreateTempSubdirectory("geraet").FullName,
                null, null, "Büro", TextWriter.Null);
            geraet.Zustimmung = async _ => { await wartet.Task.WaitAsync(TimeSpan.FromSeconds(10)); return false; };
            Bedienung.Rufe(besitzer, "DesktopVerbinde", new Geraetezeile("Büro", "", geraet.Kennung, "", "", true, false, "", false, false, geraet.Kennung));
            await Bedienung.Bis(() => texte.Contains("Error: Declined on the device."));
            Assert.Contains("Waiting for the device …", texte);
            Assert.Contains("Declined on the device.", texte);
            geraet.Zustimmung = _ => Task.FromResult(true);
            Bedienung.Klick(fenster, "Reconnect");
            await Bedienung.Bis(() => texte.Any(t => t?.StartsWith("Connected · via the broker · ") == true));
            await geraet.BeendeSitzungenAsync("Am Gerät beendet.");
            await Bedienung.Bis(() => texte.Contains("Ended on the device."));
            fenster.Close();
        }
        finally
        {
            Sprache.Setze(vorher);
        }
    });
}
