/*
 * Checks App's and Uebersicht's static helpers directly, with no broker or window: editing groups
 * in the profile JSON, sorting the device overview, and turning the device's update reply into a
 * short status.
 */
using System.Text.Json.Nodes;
using ElvaVik.Probe.Avalonia;
using Xunit;
using App = ElvaVik.Probe.Avalonia.App;

namespace ElvaVik.Probe.Tests;

[Collection("Sprache")]
public sealed class GeraeteApp
{
    [Fact]
    public void Gruppe_Namensgleichheit_und_hoechstens_drei_angeheftet()
    {
        // Builds a fresh profile on each call, because GruppenprofilAendern changes the object it
        // is given.
        JsonObject Profil() => JsonNode.Parse("""{"Gruppen":["Büro"],"AppAngehefteteGruppen":["A","B","C"],"Hosts":[{"DirectoryId":"123456789","Gruppe":"Büro"}]}""")!.AsObject();
        // " büro " clashes with "Büro" regardless of case and surrounding spaces, so the call
        // throws.
        Assert.Throws<InvalidOperationException>(() => App.GruppenprofilAendern(Profil(), null, " büro ", "Sym.Haus", false));
        // Pinning a fourth group "D" while A, B and C are pinned throws.
        Assert.Throws<InvalidOperationException>(() => App.GruppenprofilAendern(Profil(), null, "D", "Sym.Haus", true));
        var profil = Profil();
        // Renaming carries the devices, the list and the symbol over; re-pinning a pinned group passes.
        App.GruppenprofilAendern(profil, "Büro", "Zuhause", "Sym.Haus", false);
        App.GruppenprofilAendern(profil, "C", "C", "Sym.Stern", true);
        Assert.Equal("Zuhause", (string?)profil["Hosts"]![0]!["Gruppe"]);
        // Sorted before comparing, so the order within the list does not matter; "Büro" is gone.
        Assert.Equal(["C", "Zuhause"], profil["Gruppen"]!.AsArray().Select(x => (string)x!).Order());
        Assert.Equal("Sym.Haus", (string?)profil["Gruppensymbole"]!["Zuhause"]);
    }

    [Fact]
    public void Sortierung_nach_Name_Status_eigener_Reihe_und_zuletzt_verbunden()
    {
        // Only name, online state and the manual order differ between rows; the name fills the
        // other identifying places as well.
        Geraetezeile G(string name, bool online, int reihe) =>
            new(name, "", name, "", "", online, false, "", false, false, name, "", "", reihe);
        var liste = new[] { G("b", false, 0), G("C", true, 2), G("a", true, 1) };
        // Sortierung is static and is set before each call to Sortiert; the result is the names
        // joined.
        string Reihe(string art) { Uebersicht.Sortierung = art; return string.Concat(Uebersicht.Sortiert(liste).Select(g => g.Name)); }
        Uebersicht.ZuletztVerbunden = id => id == "b" ? DateTime.UtcNow : null;
        // By name, case is ignored: a, b, C. By status, the online rows a and C come before b. By
        // manual order 0, 1, 2: b, a, C. By last connection only b has a time, so b comes first,
        // then a and C.
        Assert.Equal("abC", Reihe("name"));
        Assert.Equal("aCb", Reihe("status"));
        Assert.Equal("baC", Reihe("eigene"));
        Assert.Equal("baC", Reihe("zuletzt"));
    }

    [Fact]
    public void Antwort_des_Geraets_auf_die_Updatesuche_wird_zum_Kurzstand()
    {
        Assert.Equal("Aktuell", App.HostupdateKurztext("Alles aktuell — es liegt nichts Neueres für dieses Gerät bereit."));
        Assert.Equal("Bereit nach Sitzungsende", App.HostupdateKurztext("Eine neue Fassung ist geladen. Sie wird eingespielt, sobald keine Verbindung läuft."));
        Assert.Equal("Eigener Aktualisierungsweg", App.HostupdateKurztext("Dieses Gerät kennt keine Aktualisierung."));
        // Only the full sentence counts as up to date; the shortened "Alles aktuell." becomes
        // "Nicht bestätigt".
        Assert.Equal("Nicht bestätigt", App.HostupdateKurztext("Alles aktuell."));
    }
}
