using Avalonia.Controls;
using ElvaVik.Probe.Avalonia;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

/// <summary>Faults the job runs left behind, through the App as the program joins it.</summary>
[Collection("Sprache")]
public sealed class NachleseApp
{
    [Fact]
    public Task Telefonpflicht_der_Vorschau_geht_ohne_Vermittlung_bis_zur_Liste() => Oberflaeche.Laufe(async () =>
    {
        var (app, _) = Bedienung.NeueApp();
        Bedienung.Setze(app, "_geraete", new List<Geraetezeile>());
        Bedienung.Setze(app, "_telefonFehlt", true);
        Bedienung.Rufe(app, "Zeige", 0);
        var maske = Bedienung.Seite(app)!;
        Bedienung.Alle<TextBox>(maske).Single(t => t.Name == "TelefonNummer").Text = "+43 660 1234567";
        Bedienung.Klick(maske, App.DesktopText("T.Ein.Telefon.Senden"));
        var code = Bedienung.Alle<TextBox>(maske).Single(t => t.Name == "TelefonCode");
        await Bedienung.Bis(() => code.IsVisible);
        code.Text = "123456";
        Bedienung.Klick(maske, App.DesktopText("T.Ein.Telefon.Bestaetigen"));
        await Bedienung.Bis(() => Bedienung.Seite(app) != maske);
        Assert.False((bool)Bedienung.Feld(app, "_telefonFehlt")!);
    });
}
