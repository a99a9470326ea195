/*
 * Checks that each language's text resources and lookups line up: every language has exactly one
 * XAML dictionary with the same keys as German, Sprachmanager follows whatever its Sprachwahl
 * delegate returns, and the family, protection and Mac menu texts differ per language with English
 * as the fallback. Sprachen is the list of offered language codes that TexteApp also compares
 * against.
 */
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Avalonia;
using ElvaVik.Probe.Kern;
using Xunit;

namespace ElvaVik.Probe.Tests;

[Collection("Sprache")]
public sealed class Texte
{
    /// <summary>
    /// The order matters: de and en must come first, because the Sprachmanager test checks the
    /// first two texts against them.
    /// </summary>
    internal static readonly string[] Sprachen = ["de", "en", "es", "fr", "it", "nl", "pl", "sv", "uk", "wien"];

    [Fact]
    public void Jede_Sprache_hat_genau_ein_Woerterbuch_mit_allen_Schluesseln()
    {
        var bibliothek = typeof(Sprachmanager).Assembly;
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        IEnumerable<string> Schluessel(string sprache)
        {
            // The same lookup as App.DesktopText: exactly one resource per language.
            var name = bibliothek.GetManifestResourceNames().Single(n => n.EndsWith(".Texte." + sprache + ".xaml", StringComparison.Ordinal));
            using var akte = bibliothek.GetManifestResourceStream(name)!;
            // The keys are the x:Key attributes of the root's children, sorted, so comparing the
            // arrays checks the same keys in any order with duplicates counted.
            return XDocument.Load(akte).Root!.Elements().Select(e => (string)e.Attribute(x + "Key")!).Order().ToArray();
        }
        var deutsch = Schluessel("de");
        // This keeps two empty dictionaries from passing as equal: the German one must at least
        // hold T.Sprache.Name.wien.
        Assert.Contains("T.Sprache.Name.wien", deutsch);
        foreach (var sprache in Sprachen)
            Assert.Equal(deutsch, Schluessel(sprache));
    }

    [Fact]
    public void Sprachmanager_folgt_der_Sprachwahl_mit_Englisch_als_Rueckweg()
    {
        // The program module hooks Sprachmanager to its language when it starts; that runs first.
        RuntimeHelpers.RunModuleConstructor(typeof(Wiederanlauf).Module.ModuleHandle);
        var vorher = Sprachmanager.Sprachwahl;
        try
        {
            // Each language is chosen by swapping the delegate, and then the same key is read; all
            // results must differ, and the first two follow Sprachen, de then en.
            var texte = Sprachen.Select(s => { Sprachmanager.Sprachwahl = () => s; return Sprachmanager.Text("T.Aktion.NeueGruppe"); }).ToArray();
            Assert.Equal(Sprachen.Length, texte.Distinct().Count());
            Assert.Equal(["Neue Gruppe", "New group"], texte[..2]);
            Sprachmanager.Sprachwahl = () => "pt";
            Assert.Equal("New group", Sprachmanager.Text("T.Aktion.NeueGruppe"));
            // An unknown key comes back as the key in angle brackets rather than as an empty text.
            Assert.Equal("<T.Gibt.Es.Nicht>", Sprachmanager.Text("T.Gibt.Es.Nicht"));
        }
        finally
        {
            Sprachmanager.Sprachwahl = vorher;
        }
    }

    [Fact]
    public void Familien_Schutz_und_Mactexte_folgen_der_Sprache_mit_Englisch_als_Rueckweg()
    {
        Assert.Equal(Sprachen.Length, Sprachen.Select(s => Familientexte.Text(s, "sendenEinladung")).Distinct().Count());
        Assert.Equal("Aktiv seit 2025", Familientexte.Text("de", "seit", 2025));
        Assert.Equal("Active since 2025", Familientexte.Text("pt", "seit", 2025));
        Assert.Equal(Sprachen.Length, Sprachen.Select(s => Schutztexte.Text(s, "freigabe")).Distinct().Count());
        // An argument of 2600 shows as 2 s, so the count is cut down rather than rounded.
        Assert.Equal("Keep holding … 2 s", Schutztexte.Freigabe("pt", 2600));
        Assert.Equal(Sprachen.Length, Sprachen.Select(s => MacMenueTexte.Text(s, "vollbild")).Distinct().Count());
        Assert.Equal("Full screen", MacMenueTexte.Text("pt", "vollbild"));
    }
}
