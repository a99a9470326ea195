/*
 * Tests the desktop start settings and start log against a temporary folder that is deleted after
 * each test, plus the family-link check. The settings take a settings area, an autostart folder, a
 * mac flag, the start command's parts and a default for running in the background. The autostart
 * entry is written or removed as its switch flips, and the background switch persists across
 * instances.
 */
using ElvaVik.Probe.Avalonia;
using Xunit;

namespace ElvaVik.Probe.Tests;

public sealed class StartTests : IDisposable
{
    private readonly string _ordner = Directory.CreateTempSubdirectory("elvavik-start").FullName;

    public void Dispose() => Directory.Delete(_ordner, true);

    /// <summary>
    /// Each call builds a separate instance over the same folders, so the tests can show what
    /// outlives an instance.
    /// </summary>
    private DesktopStartEinstellungen Einstellungen(bool mac, params string[] start) =>
        new(Path.Combine(_ordner, "bereich"), Path.Combine(_ordner, "autostart"), mac, start, false);

    [Theory]
    [InlineData(false, "elvavik.desktop", "Exec=\"/usr/share/dotnet/dotnet\" \"/opt/elva vik/x.dll\" --hintergrund\n")]
    [InlineData(true, "elvavik.plist", "<string>/usr/share/dotnet/dotnet</string>\n<string>/opt/elva vik/x.dll</string>\n<string>--hintergrund</string>\n")]
    public void AutostarteintragFolgtDemSchalter(bool mac, string datei, string befehl)
    {
        var start = Einstellungen(mac, "/usr/share/dotnet/dotnet", "/opt/elva vik/x.dll");
        var eintrag = Path.Combine(_ordner, "autostart", datei);
        start.BeimAnmeldenStarten = true;
        Assert.Contains(befehl, File.ReadAllText(eintrag));
        Assert.True(start.BeimAnmeldenStarten);
        // Reading back follows the entry: true while it exists, false once it is deleted.
        start.BeimAnmeldenStarten = false;
        Assert.False(File.Exists(eintrag));
        Assert.False(start.BeimAnmeldenStarten);
    }

    [Fact]
    public void AbgleichenSchreibtNurEinenVorhandenenEintragNeu()
    {
        var eintrag = Path.Combine(_ordner, "autostart", "elvavik.desktop");
        // Abgleichen creates nothing while no entry exists. Once one exists, it rewrites it with
        // the current command.
        Einstellungen(false, "/alt/elvavik").Abgleichen();
        Assert.False(File.Exists(eintrag));
        Einstellungen(false, "/alt/elvavik").BeimAnmeldenStarten = true;
        Einstellungen(false, "/neu/elvavik").Abgleichen();
        Assert.Contains("Exec=\"/neu/elvavik\" --hintergrund\n", File.ReadAllText(eintrag));
    }

    [Fact]
    public void HintergrundschalterBleibtGespeichertUndMeldetSpeicherfehler()
    {
        var bereich = Path.Combine(_ordner, "bereich");
        Assert.True(new DesktopStartEinstellungen(bereich, "", false, ["x"], true).ImHintergrundWeiterlaufen);
        new DesktopStartEinstellungen(bereich, "", false, ["x"], true).ImHintergrundWeiterlaufen = false;
        // The stored false outlives the instance and wins over the true passed to the new one.
        Assert.False(new DesktopStartEinstellungen(bereich, "", false, ["x"], true).ImHintergrundWeiterlaufen);
        // A file where the folder should be makes every write fail.
        var blockiert = Path.Combine(_ordner, "datei");
        File.WriteAllText(blockiert, "");
        var start = new DesktopStartEinstellungen(blockiert, "", false, ["x"], true);
        // The failing write throws an IOException, sets Speicherfehler and keeps the old value
        // true.
        Assert.ThrowsAny<IOException>(() => start.ImHintergrundWeiterlaufen = false);
        Assert.True(start.Speicherfehler);
        Assert.True(start.ImHintergrundWeiterlaufen);
    }

    [Fact]
    public void ProtokollHaeltPhasenFehlerUndEnde()
    {
        var datei = Path.Combine(_ordner, "neu", "support.log");
        // The folder "neu" does not exist beforehand, and the log is still written into it.
        // Disposing writes the Ende line.
        using (var diagnose = new DesktopStartdiagnose(DesktopStartdiagnose.Dateischreiber(datei)))
        {
            diagnose.Phase("Einzelinstanz");
            diagnose.Fehler("Main", new InvalidOperationException("kaputt"));
        }
        var zeilen = File.ReadAllLines(datei);
        // The first line starts with a millisecond timestamp and "Start"; each phase line and the
        // end line carry the elapsed milliseconds.
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} Start ", zeilen[0]);
        Assert.Matches(@" Phase Einzelinstanz \(\d+ ms\)$", zeilen[1]);
        Assert.Contains("Fehler in Main: System.InvalidOperationException: kaputt", zeilen[2]);
        Assert.Matches(@" Ende \(\d+ ms\)$", zeilen[^1]);
    }

    [Fact]
    public void FamilienlinkWirdErkannt()
    {
        // Scheme and host match in any case, and a trailing slash is allowed. Any path, query,
        // other scheme, plain argument or empty string is rejected.
        Assert.All(["elvavik://familie", "ELVAVIK://Familie/"], l => Assert.True(Familienlink.IstGueltig(l)));
        Assert.All(["elvavik://familie/x", "elvavik://familie?a=1", "https://familie", "--hintergrund", ""],
            l => Assert.False(Familienlink.IstGueltig(l)));
    }
}
