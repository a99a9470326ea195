/*
 * Checks that every offered language gives its own wording in each text source the program uses,
 * and that every German text passed to Sprache.T is present in every translation table. Both tests
 * read or change the process-wide language, so they belong to the Sprache collection, whose tests
 * xUnit does not run in parallel.
 */
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using System.Text.RegularExpressions;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

[Collection("Sprache")]
public sealed class TexteApp
{
    [Fact]
    public void Jede_angebotene_Sprache_zeigt_ihre_Texte_Wien_bleibt_Unbekanntes_wird_Englisch()
    {
        var vorher = Sprache.Kuerzel;
        try
        {
            Assert.Equal(Texte.Sprachen, Sprache.Unterstuetzt);
            var t = new HashSet<string>();
            var desktop = new HashSet<string>();
            var familie = new HashSet<string>();
            foreach (var sprache in Sprache.Unterstuetzt)
            {
                Sprache.Setze(sprache);
                Assert.Equal(sprache, Sprache.Kuerzel);
                t.Add(Sprache.T("Der Austauschordner drüben ist leer"));
                desktop.Add(App.DesktopText("T.Aktion.NeueGruppe"));
                familie.Add(Familientexte.Text(Sprache.Kuerzel, "sendenEinladung"));
                Assert.Equal(App.DesktopText("T.Sprache.Name.wien"), Sprachmanager.Text("T.Sprache.Name.wien"));
            }
            // There must be one distinct text per language, because two languages sharing a
            // translation would collapse into one entry of the set and fail here.
            Assert.Equal(Texte.Sprachen.Length, t.Count);
            Assert.Equal(Texte.Sprachen.Length, desktop.Count);
            Assert.Equal(Texte.Sprachen.Length, familie.Count);
            Assert.Equal("<T.Gibt.Es.Nicht>", App.DesktopText("T.Gibt.Es.Nicht"));
            Assert.NotEqual(Schutztexte.Text("wien", "sonst"), Schutztexte.Anzeige("wien", new Schutzmeldung("bankfenster", true, DateTime.UtcNow)));

            // An unsupported code such as pt falls back to English, both for the code itself and
            // for the desktop texts.
            Sprache.Setze("pt");
            Assert.Equal("en", Sprache.Kuerzel);
            Assert.Equal("New group", App.DesktopText("T.Aktion.NeueGruppe"));
            Sprache.Neu("wien");
            Assert.Equal("wien", Sprache.Kuerzel);
        }
        finally
        {
            Sprache.Setze(vorher);
        }
    }

    [Fact]
    public void Jeder_deutsche_Text_steht_in_jeder_Tabelle()
    {
        var src = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(src.FullName, "src"))) src = src.Parent!;
        // Takes the first string literal of each Sprache.T call, escapes included, but skips
        // literals followed by +, whose full text only exists at run time; Unescape turns the
        // escapes back into plain characters.
        var texte = Directory.GetFiles(Path.Combine(src.FullName, "src"), "*.cs")
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"Sprache\.T\(\s*""((?:[^""\\]|\\.)+)""(?!\s*\+)"))
            .Select(m => Regex.Unescape(m.Groups[1].Value)).ToHashSet();
        Assert.True(texte.Count > 400);
        // Each translation table must hold every collected German text as a key.
        foreach (var tabelle in new IReadOnlyDictionary<string, string>[] { Sprache.Englisch, Sprache.Spanisch, Sprache.Franzoesisch,
            Sprache.Italienisch, Sprache.Niederlaendisch, Sprache.Polnisch, Sprache.Schwedisch, Sprache.Ukrainisch, Sprache.Wienerisch })
            Assert.Empty(texte.Where(t => !tabelle.ContainsKey(t)));
    }
}
