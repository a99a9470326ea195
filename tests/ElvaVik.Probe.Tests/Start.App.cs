using System.Reflection;
using ElvaVik.Probe.Avalonia;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

// It sets App.Vorschau, which the family pages read: not beside them.
[Collection("Sprache")]
public sealed class StartApp
{
    [Fact]
    public Task Schema_wird_gespeichert_und_gelesen_Unbekanntes_gibt_System() => Oberflaeche.Laufe(() =>
    {
        App.Vorschau = true;
        App.Pruefdatenwurzel = Directory.CreateTempSubdirectory().FullName;
        var datei = Path.Combine(App.Pruefdatenwurzel, "elvavik-schema");
        var lies = typeof(App).GetMethod("LiesSchema", BindingFlags.NonPublic | BindingFlags.Static)!;
        typeof(App).GetMethod("SetzeSchema", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(new App(), [Skin.Schema.Tuerkis]);
        Assert.Equal("Tuerkis", File.ReadAllText(datei));
        Assert.Equal(Skin.Schema.Tuerkis, lies.Invoke(null, null));
        File.WriteAllText(datei, "Lila");
        Assert.Equal(Skin.Schema.System, lies.Invoke(null, null));
    });
}
