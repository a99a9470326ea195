/*
 * Looks up the fixed user-facing texts of the picture protection per language key and text key,
 * with English as the fallback table and the key itself as the last fallback. Anzeige maps a
 * protection message's reason onto one of five known reason keys, and any other reason onto
 * "sonst". Freigabe fills the "gehalten" pattern with the whole seconds held so far. All three
 * methods read the one static table and never change it.
 */
using System.Globalization;

namespace ElvaVik.Probe.Kern;

/// <summary>Die Texte des Bildschutzes (Online-Banking, Kennwortfelder) je Sprache.</summary>
public static class Schutztexte
{
    /// <summary>Der Text zum Schlüssel ("titel", "freigabe"); eine Sprache ohne Tabelle bekommt Englisch.</summary>
    public static string Text(string sprache, string key)
    {
        // The language must match a table key exactly, because the dictionary uses the default
        // case-sensitive comparer: "de" finds the German table, but "DE" or "de-AT" falls back to
        // "en". The key "wien" is looked up like any other. A null language throws, as
        // Dictionary.TryGetValue does on a null key.
        var tabelle = Tabellen.TryGetValue(sprache, out var eigene) ? eigene : Tabellen["en"];
        // A key missing from the chosen table comes back unchanged rather than as an error, so a
        // misspelt key such as "titl" shows up on screen as "titl". There is no second try in the
        // English table: a key missing from a non-English table is never filled from English.
        return tabelle.TryGetValue(key, out var wort) ? wort : key;
    }

    /// <summary>Was der Schutz gerade meldet, nach seinem Grund; ein unbekannter Grund gibt den allgemeinen Text.</summary>
    public static string Anzeige(string sprache, Schutzmeldung meldung)
        => Text(sprache, meldung.Grund is "frei" or "bankfenster" or "kennwortfeld" or "nicht-verfuegbar" ? meldung.Grund : "sonst");

    /// <summary>Der Stand beim Gedrückthalten zum Freigeben, mit den schon gehaltenen ganzen Sekunden.</summary>
    public static string Freigabe(string sprache, double gehaltenMs)
        => string.Format(CultureInfo.InvariantCulture, Text(sprache, "gehalten"), (long)(gehaltenMs / 1000));

    /// <summary>
    /// Every language table holds the same nine keys, so a key found in one is found in all. The
    /// five reason keys are exactly the ones Anzeige lets through. Each "gehalten" entry must keep
    /// exactly one "{0}" slot, because Freigabe passes one argument to string.Format. A stray brace
    /// elsewhere in that text would make the format call throw. Adding a language only needs a new
    /// entry with all nine keys.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tabellen = new()
    {
        ["de"] = new()
        {
            ["titel"] = "Schutz für sensible Inhalte",
            ["freigabe"] = "Zum Freigeben gedrückt halten",
            ["gehalten"] = "Weiter halten … {0} s",
            ["frei"] = "Nichts Heikles zu sehen – das Bild wird normal übertragen.",
            ["bankfenster"] = "Online-Banking ist offen. Das Bild bleibt verborgen, bis die Person am Gerät es freigibt.",
            ["kennwortfeld"] = "Ein Kennwortfeld ist aktiv. Das Bild bleibt verborgen, bis die Person am Gerät es freigibt.",
            ["nicht-verfuegbar"] = "Der Schutz kann auf diesem Gerät gerade nicht prüfen, was zu sehen ist.",
            ["sonst"] = "Ein Schutz ist aktiv; das Bild kann verborgen sein.",
        },
        ["en"] = new()
        {
            ["titel"] = "Protection for sensitive content",
            ["freigabe"] = "Press and hold to release",
            ["gehalten"] = "Keep holding … {0} s",
            ["frei"] = "Nothing sensitive on screen – the picture is shown as usual.",
            ["bankfenster"] = "Online banking is open. The picture stays hidden until the person at the device releases it.",
            ["kennwortfeld"] = "A password field is active. The picture stays hidden until the person at the device releases it.",
            ["nicht-verfuegbar"] = "The protection cannot check what is on screen on this device right now.",
            ["sonst"] = "Protection is active; the picture may be hidden.",
        },
        ["es"] = new()
        {
            ["titel"] = "Protección de contenido sensible",
            ["freigabe"] = "Mantén pulsado para liberar",
            ["gehalten"] = "Sigue pulsando … {0} s",
            ["frei"] = "Nada delicado en pantalla: la imagen se transmite con normalidad.",
            ["bankfenster"] = "La banca en línea está abierta. La imagen permanece oculta hasta que la persona del dispositivo la libere.",
            ["kennwortfeld"] = "Hay un campo de contraseña activo. La imagen permanece oculta hasta que la persona del dispositivo la libere.",
            ["nicht-verfuegbar"] = "La protección no puede comprobar ahora qué se ve en este dispositivo.",
            ["sonst"] = "Hay una protección activa; la imagen puede estar oculta.",
        },
        ["fr"] = new()
        {
            ["titel"] = "Protection des contenus sensibles",
            ["freigabe"] = "Maintenir appuyé pour libérer",
            ["gehalten"] = "Continuez d’appuyer … {0} s",
            ["frei"] = "Rien de sensible à l’écran – l’image est transmise normalement.",
            ["bankfenster"] = "Une banque en ligne est ouverte. L’image reste masquée jusqu’à ce que la personne devant l’appareil la libère.",
            ["kennwortfeld"] = "Un champ de mot de passe est actif. L’image reste masquée jusqu’à ce que la personne devant l’appareil la libère.",
            ["nicht-verfuegbar"] = "La protection ne peut pas vérifier pour l’instant ce qui s’affiche sur cet appareil.",
            ["sonst"] = "Une protection est active ; l’image peut être masquée.",
        },
        ["it"] = new()
        {
            ["titel"] = "Protezione dei contenuti sensibili",
            ["freigabe"] = "Tieni premuto per sbloccare",
            ["gehalten"] = "Continua a tenere premuto … {0} s",
            ["frei"] = "Niente di sensibile sullo schermo: l’immagine viene trasmessa normalmente.",
            ["bankfenster"] = "L’home banking è aperto. L’immagine resta nascosta finché la persona al dispositivo non la sblocca.",
            ["kennwortfeld"] = "È attivo un campo password. L’immagine resta nascosta finché la persona al dispositivo non la sblocca.",
            ["nicht-verfuegbar"] = "La protezione al momento non può verificare cosa appare su questo dispositivo.",
            ["sonst"] = "Una protezione è attiva; l’immagine può essere nascosta.",
        },
        ["nl"] = new()
        {
            ["titel"] = "Bescherming van gevoelige inhoud",
            ["freigabe"] = "Ingedrukt houden om vrij te geven",
            ["gehalten"] = "Blijf vasthouden … {0} s",
            ["frei"] = "Niets gevoeligs in beeld – het beeld wordt gewoon doorgegeven.",
            ["bankfenster"] = "Internetbankieren is geopend. Het beeld blijft verborgen tot de persoon bij het apparaat het vrijgeeft.",
            ["kennwortfeld"] = "Er is een wachtwoordveld actief. Het beeld blijft verborgen tot de persoon bij het apparaat het vrijgeeft.",
            ["nicht-verfuegbar"] = "De bescherming kan nu niet controleren wat er op dit apparaat te zien is.",
            ["sonst"] = "Er is een bescherming actief; het beeld kan verborgen zijn.",
        },
        ["pl"] = new()
        {
            ["titel"] = "Ochrona poufnych treści",
            ["freigabe"] = "Przytrzymaj, aby odblokować",
            ["gehalten"] = "Trzymaj dalej … {0} s",
            ["frei"] = "Na ekranie nie ma nic poufnego – obraz jest przesyłany normalnie.",
            ["bankfenster"] = "Otwarta jest bankowość internetowa. Obraz pozostaje ukryty, dopóki osoba przy urządzeniu go nie odblokuje.",
            ["kennwortfeld"] = "Aktywne jest pole hasła. Obraz pozostaje ukryty, dopóki osoba przy urządzeniu go nie odblokuje.",
            ["nicht-verfuegbar"] = "Ochrona nie może teraz sprawdzić, co widać na tym urządzeniu.",
            ["sonst"] = "Ochrona jest aktywna; obraz może być ukryty.",
        },
        ["sv"] = new()
        {
            ["titel"] = "Skydd för känsligt innehåll",
            ["freigabe"] = "Håll intryckt för att släppa",
            ["gehalten"] = "Fortsätt hålla … {0} s",
            ["frei"] = "Inget känsligt på skärmen – bilden visas som vanligt.",
            ["bankfenster"] = "Internetbanken är öppen. Bilden förblir dold tills personen vid enheten släpper den.",
            ["kennwortfeld"] = "Ett lösenordsfält är aktivt. Bilden förblir dold tills personen vid enheten släpper den.",
            ["nicht-verfuegbar"] = "Skyddet kan just nu inte kontrollera vad som visas på den här enheten.",
            ["sonst"] = "Ett skydd är aktivt; bilden kan vara dold.",
        },
        ["uk"] = new()
        {
            ["titel"] = "Захист конфіденційного вмісту",
            ["freigabe"] = "Утримуйте, щоб розблокувати",
            ["gehalten"] = "Утримуйте далі … {0} с",
            ["frei"] = "На екрані немає нічого конфіденційного – зображення передається як зазвичай.",
            ["bankfenster"] = "Відкрито інтернет-банкінг. Зображення залишається прихованим, доки людина біля пристрою його не розблокує.",
            ["kennwortfeld"] = "Активне поле пароля. Зображення залишається прихованим, доки людина біля пристрою його не розблокує.",
            ["nicht-verfuegbar"] = "Захист зараз не може перевірити, що відображається на цьому пристрої.",
            ["sonst"] = "Захист активний; зображення може бути приховане.",
        },
        ["wien"] = new()
        {
            ["titel"] = "Schutz fia heikle Sachn",
            ["freigabe"] = "Zum Freigebn druckt hoitn",
            ["gehalten"] = "Weida hoitn … {0} s",
            ["frei"] = "Nix Heikles zum Segn – des Büd geht ganz normal ume.",
            ["bankfenster"] = "Online-Banking is offn. Des Büd bleibt versteckt, bis der am Gerät’s freigibt.",
            ["kennwortfeld"] = "A Passwortfeld is aktiv. Des Büd bleibt versteckt, bis der am Gerät’s freigibt.",
            ["nicht-verfuegbar"] = "Da Schutz kau auf dem Gerät grad ned schaun, wos zum Segn is.",
            ["sonst"] = "A Schutz is aktiv; des Büd kau versteckt sei.",
        },
    };
}
