using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Vermittlung;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;
using static ElvaVik.Probe.Tests.Bedienung;
using static ElvaVik.Probe.Tests.FamilieApp;

namespace ElvaVik.Probe.Tests;

/// <summary>The settings and information jobs (G3–G6) through the App's own pages.</summary>
[Collection("Sprache")]
public sealed class EinstellungsjobsApp
{
    /// <summary>Runs with local application data in a new folder (XDG_DATA_HOME on Linux).</summary>
    static async Task MitEigenenDaten(Func<Task> tun)
    {
        // Each run gets a fresh empty folder, so settings stored by other tests or by the user are
        // not seen. The old value is put back afterwards.
        var vorher = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("elvavik-daten").FullName);
        try { await Oberflaeche.Laufe(tun); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", vorher); }
    }

    /// <summary>The folder picker of the test: it answers with one folder.</summary>
    public class Auswahl : DispatchProxy
    {
        /// <summary>
        /// This is static because DispatchProxy.Create makes the instances. It must be set before
        /// the picker opens.
        /// </summary>
        internal static string Ordner = "";

        /// <summary>
        /// The picker answers with one more proxy, whose Path and Name come from Ordner. Every
        /// other member gives null.
        /// </summary>
        protected override object? Invoke(MethodInfo? methode, object?[]? werte) => methode!.Name switch
        {
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Create<IStorageFolder, Auswahl>()]),
            "get_Path" => new Uri(Ordner),
            "get_Name" => Path.GetFileName(Ordner),
            _ => null,
        };
    }

    [Fact]
    public Task Empfangsordner_gewaehlt_gespeichert_und_gelesen() => MitEigenenDaten(async () =>
    {
        var vorher = App.Ablageordner;
        Assert.True(Path.IsPathFullyQualified(vorher));
        Auswahl.Ordner = Directory.CreateTempSubdirectory("empfang").FullName;
        try
        {
            var seite = Zeige(null, "DesktopDateieinstellungen");
            // The window's picker is the test's.
            typeof(TopLevel).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Single(f => f.FieldType == typeof(IStorageProvider))
                .SetValue(TopLevel.GetTopLevel(seite), DispatchProxy.Create<IStorageProvider, Auswahl>());
            Klick(Knopf(seite, App.DesktopText("T.Ein.OrdnerWaehlen"))!);
            await Bis(() => Task.FromResult(App.Ablageordner == Auswahl.Ordner));
            Assert.Equal(Auswahl.Ordner, seite.GetLogicalDescendants().OfType<TextBox>().Single().Text);
            // LocalApplicationData follows XDG_DATA_HOME, so the stored file lies in this test's
            // own folder.
            var datei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik-ablageordner");
            Assert.Equal(Auswahl.Ordner, File.ReadAllText(datei));
        }
        finally
        {
            App.Ablageordner = vorher;
        }
    });

    [Fact]
    public Task Infoseite_Hilfe_Datenschutz_und_Lizenzen_laden_ihre_Dateien() => Oberflaeche.Laufe(() =>
    {
        Sprache.Setze("de");
        var app = new App();
        var info = ((Control)Rufe(app, "Infobereich")!).GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(App.Fassungszeile(), info);
        Assert.Contains(RuntimeInformation.OSDescription, info);
        Assert.Equal(3, ((Control)Rufe(app, "Anleitungsschritte")!).GetLogicalDescendants().OfType<Image>().Count(b => b.Source is not null));
        Assert.NotEmpty(((Control)Rufe(app, "Datenschutztext")!).GetLogicalDescendants().OfType<SelectableTextBlock>().Single().Text!);
        var lizenzen = (Control)Rufe(app, "Lizenzbereich")!;
        // The licence text only appears after the button is pressed, and it is expected to name
        // Avalonia.
        Klick(lizenzen.GetLogicalDescendants().OfType<Button>().Single());
        Assert.Contains("Avalonia", lizenzen.GetLogicalDescendants().OfType<TextBox>().Single().Text);
    });

    [Fact]
    public Task App_Sperre_fragt_beim_Ausschalten_die_Geraetesperre() => MitEigenenDaten(async () =>
    {
        var entsperrt = false;
        // The test's device lock answers with whatever entsperrt holds when it is asked. This lets
        // the same switch be refused first and then granted.
        App.Geraetesperre = () => Task.FromResult(entsperrt);
        try
        {
            var schalter = ((Control)Rufe(new App(), "Einstellungsinhalt", 2)!).GetLogicalDescendants().OfType<CheckBox>().Single();
            bool An() => (bool)typeof(App).GetProperty("SperreAn", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            Assert.True(schalter.IsChecked == true && An());
            // Not unlocked: the lock stays on.
            schalter.IsChecked = false;
            await Bis(() => Task.FromResult(schalter is { IsChecked: true, IsEnabled: true }));
            Assert.True(An());
            entsperrt = true;
            schalter.IsChecked = false;
            await Bis(() => Task.FromResult(!An()));
        }
        finally
        {
            App.Geraetesperre = null;
        }
    });
}

/// <summary>The desktop update check as the program makes it, against the broker stand-in's package folder.</summary>
[Collection("Pakete")]
public sealed class AktualisierungApp
{
    [Fact]
    public async Task Neuere_Fassung_fuer_die_Paketart_dieses_Rechners_wird_angeboten()
    {
        Vermittlungsdienst.Paketordner = Directory.CreateTempSubdirectory("elvavik-pakete").FullName;
        await using var broker = await Vermittlungsdienst.StarteAsync(0, TextWriter.Null);
        var adresse = broker.Urls.First();
        // This machine has no elvavik-support package installed, so it counts as a tgz install.
        Assert.Null(await DesktopAktualisierung.PruefeAsync(adresse));
        // Names follow the pattern support-linux-{architecture}-{type}-{version}.{type}, with one
        // byte of content. The newer deb and rpm files must not be offered, and neither must tgz
        // 1.0.0; only the tgz 1.1.0 added below is.
        foreach (var (art, fassung) in new[] { ("deb", "1.5.0"), ("rpm", "1.6.0"), ("tgz", "1.0.0") })
            File.WriteAllBytes(Path.Combine(Vermittlungsdienst.Paketordner, $"support-linux-{Probe.Kern.Desktopangebot.Architektur(art)}-{art}-{fassung}.{art}"), [1]);
        Assert.Null(await DesktopAktualisierung.PruefeAsync(adresse));
        File.WriteAllBytes(Path.Combine(Vermittlungsdienst.Paketordner, $"support-linux-{Probe.Kern.Desktopangebot.Architektur("tgz")}-tgz-1.1.0.tgz"), [1]);
        Assert.Equal("1.1.0", (await DesktopAktualisierung.PruefeAsync(adresse))!.Fassung);
        // A deb is installed by apt through pkexec; the path follows "--".
        Assert.Equal(["/usr/bin/apt-get", "-o", "DPkg::Lock::Timeout=60", "install", "-y", "--", "/tmp/a.deb"], DesktopAktualisierung.Paketargumente("deb", "/tmp/a.deb"));
    }
}
