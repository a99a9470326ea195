/*
 * Builds the host's sharing card: ID and code fields with copy buttons, the QR block, start and
 * stop buttons, optional control, permanent-access and stranger-request switches, and a warning
 * box. Every control that changes later is stored in a HostAnsicht. That object's handlers are
 * wired to the buttons, to two timers of one and fifteen seconds, and to the card entering or
 * leaving the visual tree. The accessibility disclosure is a hidden panel, and only its consent
 * button forwards to the SteuerhilfeOeffnen callback. AufnahmeZeitpunkt keeps a per-account
 * first-seen time in a JSON file, and KopplungscodeHolenAsync refreshes pairing on a worker thread
 * using a stored device secret.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App
{
    /// <summary>
    /// Builds the disclosure panel for the accessibility service. It starts hidden unless
    /// ELVAVIK_OFFENLEGUNGSBILD is "1". Consenting hides it and then calls zustimmen, declining
    /// only hides it, and neither choice is stored here.
    /// </summary>
    Border SteuerhilfeOffenlegung(Action zustimmen)
    {
        var titel = UebersetzterText("Steuerung über die Android-Bedienungshilfe", 16.5);
        titel.FontWeight = FontWeight.SemiBold;
        var zustimmenKnopf = Knopf(Sprache.T("Zustimmen und Einstellungen öffnen"));
        zustimmenKnopf.MinHeight = 52;
        var ablehnen = Knopf(Sprache.T("Ablehnen"));
        ablehnen.MinHeight = 48;
        // The decline button is drawn as an outline in the action color, so it looks different
        // from the filled consent button.
        ablehnen.Background = Brushes.Transparent;
        ablehnen.Foreground = Skin.Action;
        ablehnen.BorderBrush = Skin.Action;
        ablehnen.BorderThickness = new Thickness(1.5);
        var rahmen = new Border
        {
            Name = "SteuerhilfeOffenlegung",
            IsVisible = Environment.GetEnvironmentVariable("ELVAVIK_OFFENLEGUNGSBILD") == "1",
            BorderBrush = Skin.Action,
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Background = Skin.Panel,
            Child = new StackPanel { Spacing = 10, Children = {
                titel,
                UebersetzterText("Damit jemand dieses Gerät aus der Ferne bedienen kann, nutzt elvavik die Android-Bedienungshilfe „elvavik“. Sie führt Tippen, Wischen und Texteingaben aus, die von der verbundenen Gegenstelle kommen. Außerdem erkennt sie Kennwortfelder und Banking-Apps, damit diese Bildschirme für die Gegenstelle verdeckt werden.", 14.5),
                UebersetzterText("Es werden keine Eingaben aufgezeichnet und keine Feldinhalte gespeichert oder übertragen. Die Bedienungshilfe arbeitet nur, während du deinen Bildschirm freigibst, und lässt sich in den Android-Einstellungen jederzeit abschalten.", 14.5),
                zustimmenKnopf,
                ablehnen,
            } },
        };
        zustimmenKnopf.Click += (_, _) =>
        {
            // The panel is hidden before the callback runs, so it disappears even if zustimmen
            // throws.
            rahmen.IsVisible = false;
            zustimmen();
        };
        ablehnen.Click += (_, _) => rahmen.IsVisible = false;
        return rahmen;
    }

    /// <summary>
    /// Creates one HostAnsicht per call and fills its fields. The returned card and that object
    /// share the same controls, and all later changes go through the object's handlers.
    /// </summary>
    Control Hostfreigabebereich()
    {
        var ansicht = new HostAnsicht { app = this };
        var zustand = ansicht.zustand = new TextBlock { Foreground = Skin.Ink, TextWrapping = TextWrapping.Wrap };
        var starten = ansicht.starten = Knopf(Sprache.T(""));
        var stoppen = ansicht.stoppen = Knopf(Sprache.T("Freigabe beenden"));
        var bildStatus = ansicht.bildStatus = Werkzeugtext("");
        var steuerStatus = ansicht.steuerStatus = Werkzeugtext("");
        var steuerung = ansicht.steuerung = Knopf(Sprache.T("Steuerung erlauben"));
        // The lambda reads SteuerhilfeOeffnen at click time. When that callback is null,
        // consenting only hides the panel.
        var offenlegung = ansicht.offenlegung = SteuerhilfeOffenlegung(() => SteuerhilfeOeffnen?.Invoke());
        // Both value fields are read-only boxes in a monospace font, so their text can be selected
        // but not edited.
        TextBox Wert()
            => new() { IsReadOnly = true, FontSize = 20, FontWeight = FontWeight.SemiBold, MinHeight = 52,
                Padding = new Thickness(8, 8), FontFamily = new FontFamily("Menlo, Consolas, DejaVu Sans Mono, monospace"),
                VerticalContentAlignment = VerticalAlignment.Center };
        Control Zeile(string titel, TextBox wert)
        {
            var kopieren = new Button { Content = Symbol.Zeichne("M8.5,4 H15.5 V7 H8.5 Z M8.5,5.5 H5.5 V21 H18.5 V5.5 H15.5 M8.5,12 H15.5 M8.5,16 H13", Skin.Action, 20, 1.7), Width = 44, MinHeight = 52, Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center };
            // The accessible name joins "Kopieren" with the row title, so the two copy buttons can
            // be told apart by name.
            AutomationProperties.SetName(kopieren, Sprache.T("Kopieren") + ": " + titel);
            var hinweis = new TextBlock { Text = Sprache.T("Kopiert") + " ✓", Foreground = Skin.Success, FontSize = 15, FontWeight = FontWeight.SemiBold,
                IsVisible = false, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // wert.Text is read at click time, not when the row is built, so the field's current
            // value is what gets copied. A null text copies an empty string.
            kopieren.Click += async (_, _) => await KopierenAsync(wert.Text ?? "", kopieren, hinweis);
            // kopieren is added to the DockPanel first and docked to the right, so the value box,
            // as the last child, fills the rest.
            DockPanel.SetDock(kopieren, Dock.Right);
            var kopfzeile = new StackPanel { Orientation = Orientation.Horizontal };
            kopfzeile.Children.Add(new TextBlock { Text = titel, Foreground = Skin.Subtle, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
            kopfzeile.Children.Add(hinweis);
            var zeile = new StackPanel { Spacing = 6, Children = {
                kopfzeile,
                new DockPanel { Children = { kopieren, wert } },
            } };
            return zeile;
        }
        Control MitWarnung(Control text, IBrush farbe, string pfad)
        {
            var bahn = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 10,
            };
            // The symbol sits in Auto column 0, and the text is moved to column 1, where it takes
            // the remaining width.
            bahn.Children.Add(Symbol.Zeichne(pfad, farbe, 18, 1.7));
            Grid.SetColumn(text, 1);
            bahn.Children.Add(text);
            return bahn;
        }
        steuerung.Click += ansicht.OffenlegungZeigen;
        var kennungFeld = ansicht.kennungFeld = Wert();
        var codeFeld = ansicht.codeFeld = Wert();
        codeFeld.Foreground = Skin.Action;
        var beides = ansicht.beides = Knopf(Sprache.T("Kennung und Code kopieren"));
        beides.Click += ansicht.BeidesUebernehmen;
        // The ID and code display starts hidden.
        var anzeige = ansicht.anzeige = new StackPanel { Spacing = 12, IsVisible = false };
        anzeige.Children.Add(Zeile(Sprache.T("Kennung"), kennungFeld));
        anzeige.Children.Add(Zeile(Sprache.T("Code"), codeFeld));
        var qrRahmen = ansicht.qrRahmen = new Border { Background = Brushes.White, Padding = new Thickness(12), CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center };
        var qrBlock = ansicht.qrBlock = new StackPanel { Spacing = 6, Children = {
            new TextBlock { Text = Sprache.T("Mit dem Handy hinzufügen"), HorizontalAlignment = HorizontalAlignment.Stretch,
                Foreground = Skin.Ink, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center },
            qrRahmen,
        } };
        var aufgenommen = ansicht.aufgenommen = Werkzeugtext("");
        aufgenommen.TextAlignment = TextAlignment.Left;
        aufgenommen.HorizontalAlignment = HorizontalAlignment.Stretch;
        var meldebereich = ansicht.meldebereich = new StackPanel { Spacing = 8 };
        // aufnahmebereich groups the accepted-text line and the message area inside the QR block,
        // and meldestand starts empty.
        ansicht.aufnahmebereich = new StackPanel { Spacing = 8, Children = { aufgenommen, meldebereich } };
        qrBlock.Children.Add(ansicht.aufnahmebereich);
        ansicht.meldestand = "";
        qrBlock.Margin = new Thickness(0, 8, 0, 4);
        // wand is the card's vertical list, so the order of the Add calls below is the order on
        // screen.
        var wand = new StackPanel { Spacing = 12, Children = { anzeige, beides, qrBlock, zustand } };
        foreach (var bildzeile in new[] { bildStatus, steuerStatus })
        {
            bildzeile.Foreground = Skin.Success;
            bildzeile.FontWeight = FontWeight.SemiBold;
            bildzeile.HorizontalAlignment = HorizontalAlignment.Center;
        }
        // The chained assignment gives all three buttons the same minimum height.
        stoppen.MinHeight = starten.MinHeight = steuerung.MinHeight = 52;
        wand.Children.Add(bildStatus);
        wand.Children.Add(starten);
        // The ternary applies to the whole condition. The Android image is built on Android, or in
        // the preview when ELVAVIK_ANDROIDBILD is "1"; otherwise it is null and not added.
        var androidBild = ansicht.androidBild = OperatingSystem.IsAndroid() || (Vorschau
            && Environment.GetEnvironmentVariable("ELVAVIK_ANDROIDBILD") == "1") ? AndroidFreigabebild() : null;
        if (androidBild != null) { wand.Children.Add(androidBild); }
        wand.Children.Add(stoppen);
        // The shell's own chat goes with its hold hooks; without it, the help request goes through the broker.
        wand.Children.Add(HostChatSenden is null ? LokalerHostschutz() : Hostschutz());
        // The control status, control button and disclosure appear only when a SteuerhilfeOeffnen
        // callback exists.
        if (SteuerhilfeOeffnen != null)
        {
            wand.Children.Add(steuerStatus);
            wand.Children.Add(steuerung);
            wand.Children.Add(offenlegung);
        }
        ansicht.setzeDauer = DauerzugangSetzen;
        // The permanent-access switch needs both the setter and the getter. Its initial state is
        // read once from DauerzugangAn.
        if (ansicht.setzeDauer != null && DauerzugangAn != null)
        {
            wand.Children.Add(Schalterzeile(Sprache.T("Dauerzugang"), "", DauerzugangAn(), ansicht.FreigabeUmschalten));
        }
        // setzeFremde is assigned only when the getter exists, so without FremdanfragenAn it stays
        // unset on the new HostAnsicht.
        if (FremdanfragenAn != null)
        {
            ansicht.setzeFremde = FremdanfragenSetzen;
            if (ansicht.setzeFremde != null)
            {
                wand.Children.Add(Schalterzeile(Sprache.T("Anfragen von Fremden zulassen"), "",
                    FremdanfragenAn(), ansicht.FremdeSetzen));
            }
        }
        var warnung = new StackPanel { Spacing = 10, Children = {
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new Border
                    {
                        Width = 32,
                        Height = 32,
                        CornerRadius = new CornerRadius(8),
                        Background = Skin.Danger,
                        Child = Symbol.Zeichne("M12,6.5 V17.5 M6.5,12 H17.5", Skin.OnDanger, 22, 3.2),
                    },
                    new TextBlock { Text = Sprache.T("Schutz vor Betrugsanrufen"), Foreground = Skin.Ink, FontSize = 18, FontWeight = FontWeight.Bold,
                        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center },
                },
            },
            MitWarnung(new TextBlock { Text = Sprache.T("Kennung nur an vertraute Helfer geben – nie an unerwartete Anrufer."),
                Foreground = Skin.Ink, FontSize = 15, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left }, Skin.Warning,
                "M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9.5,12 L11.3,13.8 L14.8,10.2"),
        } };
        // Each tuple is a bold lead plus normal text. The first has a lead and gets the warning
        // color. The second has an empty lead, so only its normal text appears, in the success
        // color. Trim drops its leading space, which would only separate it from a lead.
        foreach (var (zeile, normalerText) in new[] { (Sprache.T("elvavik ruft dich nie von sich aus an."), Sprache.T(" Microsoft, Bank und Polizei brauchen deine Kennung nicht.")),
            ("", Sprache.T(" Wer die Kennung hat, kann nur anfragen — mehr nicht.").Trim()) })
        {
            var text = Werkzeugtext("");
            text.TextAlignment = TextAlignment.Left;
            // The bold run is added only for a non-empty lead.
            if (zeile.Length > 0) { text.Inlines!.Add(new Run(zeile) { FontWeight = FontWeight.SemiBold }); }
            text.Inlines!.Add(new Run(normalerText));
            warnung.Children.Add(MitWarnung(text, zeile.Length > 0 ? Skin.Warning : Skin.Success,
                zeile.Length > 0 ? "M12,3.5 V11.5 M7.2,6.6 A7.2,7.2 0 1 0 16.8,6.6" : "M3.5,6.5 H20.5 V17.5 H3.5 Z M7.5,12 H15.5 M12.5,9 L15.5,12 L12.5,15"));
        }
        wand.Children.Add(new Border { Background = Skin.Selected, BorderBrush = Skin.Success, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 12), Child = warnung });
        starten.Click += ansicht.StartenKlick;
        stoppen.Click += ansicht.StoppenKlick;
        // Both timers are created here but not started, and their ticks go to handlers of the
        // HostAnsicht.
        ansicht.takt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        ansicht.takt.Tick += ansicht.TaktTick;
        ansicht.codeTakt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        ansicht.codeTakt.Tick += ansicht.CodeTaktTick;
        // These handlers tell the HostAnsicht when the card enters or leaves the visual tree.
        wand.AttachedToVisualTree += ansicht.Angehaengt;
        wand.DetachedFromVisualTree += ansicht.Abgehaengt;
        return Karte(wand);
    }

    /// <summary>
    /// Returns the UTC time first recorded for konto and creates it on the first call. For example,
    /// the first call for an account stores the current time and returns it, and later calls return
    /// that same value.
    /// </summary>
    internal static DateTime AufnahmeZeitpunkt(string konto)
    {
        var pfad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik", "aufnahmen.json");
        var zeitpunkte = new Dictionary<string, DateTime>();
        try
        {
            // A missing file means no entries, and a JSON null document also yields an empty map.
            if (File.Exists(pfad))
            {
                zeitpunkte = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(pfad))
                    ?? new Dictionary<string, DateTime>();
            }
        }
        catch (Exception)
        {
            // Any read or parse error is treated like an empty file, so the next successful write
            // replaces the file with only the new entry.
            zeitpunkte = new Dictionary<string, DateTime>();
        }
        // The lookup uses the default string comparer, so account keys are case-sensitive.
        if (zeitpunkte.TryGetValue(konto, out var zeitpunkt)) { return zeitpunkt; }
        zeitpunkt = DateTime.UtcNow;
        zeitpunkte[konto] = zeitpunkt;
        try
        {
            // The folder is created on first use, since the file may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            File.WriteAllText(pfad, JsonSerializer.Serialize(zeitpunkte));
        }
        catch (Exception) { }
        // The time is returned even when the write failed, so after a failed write a later call
        // records a new time.
        return zeitpunkt;
    }

    internal static Task KopplungscodeHolenAsync(string ordner, string name)
    {
        // Task.Run moves the file and network work off the calling thread. The task completes
        // without doing anything when the secret file is missing or empty.
        return Task.Run(async () =>
        {
            var geheimnisPfad = Path.Combine(ordner, "geraetegeheimnis");
            if (!File.Exists(geheimnisPfad)) { return; }
            var token = await File.ReadAllTextAsync(geheimnisPfad);
            if (token.Length == 0) { return; }
            var geraet = ElvaVik.DeviceDirectory.Client.DeviceIdentity.LoadOrCreate(ordner, null);
            var registrierung = new ElvaVik.DeviceDirectory.Client.DirectoryRegistration(Vermittlung, geraet, name, token, 0, null, 0, null, _ => false);
            // The registration is disposed in finally, even when the refresh throws, and that
            // exception still faults the returned task.
            try { await registrierung.AktualisiereKopplungAsync(); }
            finally { await registrierung.DisposeAsync(); }
        });
    }
}
