using System.Runtime.InteropServices;
using ElvaVik.Probe.Kern;
using ElvaVik.Vermittlung;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ElvaVik.Probe.Tests;

/// <summary>The desktop update offer against the broker stand-in, which serves a package folder.</summary>
[Collection("Pakete")]
public sealed class AktualisierungTests : IAsyncLifetime
{
    private readonly string _pakete = Directory.CreateTempSubdirectory("elvavik-pakete").FullName;
    private WebApplication? _app;
    private string _adresse = "";

    public async Task InitializeAsync()
    {
        Vermittlungsdienst.Paketordner = _pakete;
        // Port 0 picks a free port, and TextWriter.Null discards the printed address and codes.
        _app = await Vermittlungsdienst.StarteAsync(0, TextWriter.Null);
        _adresse = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        // The recursive delete also removes the "geladen" download folder that the test creates
        // inside it.
        Directory.Delete(_pakete, true);
    }

    /// <summary>
    /// Keeps every progress value reported during a download, in order, so the test can check the
    /// final one.
    /// </summary>
    private sealed class Stufen : List<double>, IProgress<double>
    {
        public void Report(double wert) => Add(wert);
    }

    [Fact]
    public async Task Nur_eine_neuere_Fassung_wird_angeboten_je_Paketart()
    {
        // The architecture is named as each package kind names it.
        if (RuntimeInformation.OSArchitecture == Architecture.X64)
            Assert.Equal(("amd64", "x86_64", "x64"), (Desktopangebot.Architektur("deb"), Desktopangebot.Architektur("rpm"), Desktopangebot.Architektur("tgz")));
        var deb = $"support-linux-{Desktopangebot.Architektur("deb")}-deb";
        var rpm = $"support-linux-{Desktopangebot.Architektur("rpm")}-rpm";
        // Each file is named kind prefix, dash, version, then the package extension.
        File.WriteAllBytes(Path.Combine(_pakete, deb + "-1.2.0.deb"), [1, 2, 3]);
        File.WriteAllBytes(Path.Combine(_pakete, deb + "-1.10.deb"), [4]);
        File.WriteAllBytes(Path.Combine(_pakete, rpm + "-1.3.1.rpm"), [5]);

        // The highest version wins (1.10 over 1.2), a two-part version reads as three parts, and
        // an equal or older one is no offer.
        var angebot = await Desktopangebot.HoleAsync(_adresse, deb, new Version(1, 2, 0, 0));
        // Worked example: against 1.2.0, version 1.10 wins because minor 10 is greater than 2, and
        // ToString(3) prints it as 1.10.0.
        Assert.Equal("1.10.0", angebot!.Fassung.ToString(3));
        Assert.Null(await Desktopangebot.HoleAsync(_adresse, deb, new Version(1, 10, 0, 0)));
        Assert.Null(await Desktopangebot.HoleAsync(_adresse, deb, new Version(2, 0, 0)));
        Assert.Equal("1.3.1", (await Desktopangebot.HoleAsync(_adresse, rpm, new Version(1, 2, 0)))!.Fassung.ToString(3));
        // No tgz file was written, so there is nothing to offer.
        Assert.Null(await Desktopangebot.HoleAsync(_adresse, $"support-linux-{Desktopangebot.Architektur("tgz")}-tgz", new Version(0, 0, 0)));

        var stufen = new Stufen();
        var pfad = await Desktopangebot.LadeAsync(angebot, Path.Combine(_pakete, "geladen"), stufen);
        Assert.Equal(Path.Combine(_pakete, "geladen", deb + "-1.10.deb"), pfad);
        Assert.Equal([4], File.ReadAllBytes(pfad));
        // The last progress value is 1, meaning the download is complete.
        Assert.Equal(1, stufen[^1]);

        // A package withdrawn after the offer gives the user text the update field translates.
        File.Delete(Path.Combine(_pakete, deb + "-1.10.deb"));
        var fehler = await Assert.ThrowsAsync<InvalidOperationException>(() => Desktopangebot.LadeAsync(angebot, _pakete, stufen));
        Assert.Equal("Die neue Fassung liegt nicht mehr bereit.", fehler.Message);
    }
}
