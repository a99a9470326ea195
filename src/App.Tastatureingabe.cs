/*
 * Connects the remote image `_bild` and its window to the current session `_sitzung`, and builds
 * the update banner and the registration form. Pointer events are passed through `ziel`, which
 * turns a local point into a target point or null, and only then reach the session. Keys are
 * turned into codes by `Tastencode`. Printable keys without Ctrl/Alt/Meta are skipped in KeyDown,
 * so the TextInput handler sends them once as text through `Tippe`. Every code sent as pressed is
 * kept in `_gedrueckteTasten`, so KeyUp, focus loss, deactivation and the local shortcut can
 * release it. Registration checks its fields, creates a `DirectoryCatalog`, and hands it to
 * `AnmeldungAbschliessenAsync`, which makes it `_katalog`.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElvaVik.DeviceDirectory.Client;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>
    /// When there is no update notice, the list is returned unchanged. Otherwise both go into a
    /// DockPanel: the notice is added first and docked at the bottom, and the list fills what is
    /// left.
    /// </summary>
    private global::Avalonia.Controls.Control MitAktualisierung(global::Avalonia.Controls.Control liste)
    {
        var hinweis = Aktualisierungshinweis();
        if (hinweis == null) return liste;
        DockPanel.SetDock(hinweis, Dock.Bottom);
        var huelle = new DockPanel();
        huelle.Children.Add(hinweis);
        huelle.Children.Add(liste);
        return huelle;
    }

    /// <summary>
    /// Returns null while `_neufassung` is null. Otherwise it builds the banner from a local copy
    /// of the update record, so every control and the click handler work on the same record.
    /// </summary>
    private global::Avalonia.Controls.Control? Aktualisierungshinweis()
    {
        if (_neufassung == null) return null;
        var neu = _neufassung;
        var ueberschrift = new TextBlock
        {
            Text = Sprache.T("Neue Fassung {0} ist da.", neu.Fassung),
            Foreground = Skin.Ink,
            FontSize = 15, FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // A non-blank `Hinweis` from the update record wins. Otherwise the default text depends on
        // `Desktop`.
        var unter = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(neu.Hinweis)
                ? Desktop
                    ? Sprache.T("Klicke auf „Aktualisieren“, um die neue Fassung zu laden.")
                    : Sprache.T("Ein Tippen genügt, Android fragt einmal nach.")
                : neu.Hinweis,
            Foreground = Skin.Subtle, FontSize = 13, TextWrapping = TextWrapping.Wrap
        };
        // The bar starts hidden and runs from 0 to 1, so any progress shown on it is a fraction.
        var balken = new ProgressBar
        {
            Minimum = 0, Maximum = 1, Height = 5, MinHeight = 5, IsVisible = false,
            Foreground = Skin.Action
        };
        var knopf = new Button
        {
            Content = Sprache.T("Aktualisieren"), FontSize = 14, FontWeight = FontWeight.SemiBold,
            Foreground = Skin.OnAction, Background = Skin.Action, CornerRadius = new(8),
            Padding = new(14, 8), VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(knopf, Dock.Right);
        // Each call creates a new installer object that holds this button, bar, subtitle and
        // record, so installing can change exactly these controls.
        knopf.Click += new Aktualisierungsinstallation { knopf = knopf, balken = balken, unter = unter, neu = neu }.Installieren;

        var text = new StackPanel { Spacing = 3, Margin = new(0, 0, 10, 0), Children = { ueberschrift, unter } };
        // The button comes first and is docked right, so the text stack fills the rest of the row.
        var zeile = new DockPanel { Children = { knopf, text } };
        var kopf = new StackPanel { Spacing = 6, Children = { zeile, balken } };
        return new Border
        {
            Background = Skin.Selected, BorderBrush = Skin.Action, BorderThickness = new(1),
            CornerRadius = new(12), Padding = new(14, 12), Margin = new(0, 0, 0, 12),
            Child = kopf
        };
    }

    /// <summary>
    /// Turns on desktop behaviour in this file: the local cursor is hidden over the image,
    /// F11/Escape switch full screen, and the button hint text differs.
    /// </summary>
    public static bool Desktop { get; set; }

    public static Action<Window>? FensterBereit { get; set; }

    /// <summary>
    /// Mausbewegung, Klick und Rad am Fernbild.
    /// </summary>
    private void MausAnschliessen(Func<global::Avalonia.Point, (double X, double Y)?> ziel)
    {
        // Moves are sent only when `ziel` gives a point. Points outside the target area return
        // null and are dropped.
        _bild.PointerMoved += (_, e) =>
        {
            if (ziel(e.GetPosition(_bild)) is { } p) _sitzung?.Zeiger(p.X, p.Y);
        };
        // Focusing the image first matters because the keyboard and text handlers forward input
        // only while `_bild` is focused. A press outside the target or without a session is marked
        // handled; a forwarded press is not.
        _bild.PointerPressed += (_, e) =>
        {
            _bild.Focus();
            if (ziel(e.GetPosition(_bild)) is { } p && _sitzung is { } s)
            {
                s.Klick(p.X, p.Y, true);
            }
            else e.Handled = true;
        };
        _bild.PointerReleased += (_, e) =>
        {
            if (ziel(e.GetPosition(_bild)) is { } p) _sitzung?.Klick(p.X, p.Y, false);
        };
        _bild.PointerWheelChanged += (_, e) =>
        {
            // The wheel delta is scaled by 120 and rounded. One notch (Delta.Y 1.0) becomes 120,
            // and 0.5 becomes 60. The point only decides whether the wheel is forwarded.
            if (ziel(e.GetPosition(_bild)) is { } p) _sitzung?.Rad((int)Math.Round(e.Delta.Y * 120));
        };
        if (Desktop) _bild.Cursor = new Cursor(StandardCursorType.None);
        _bild.Focusable = true;
        AutomationProperties.SetName(_bild, Sprache.T("Fernbild"));
        AutomationProperties.SetHelpText(_bild, OperatingSystem.IsMacOS()
            ? Sprache.T("⌘+⌥+⇧+F6 öffnet die lokalen Werkzeuge. F6 kehrt zum Fernbild zurück.")
            : Sprache.T("Strg+Alt+Umschalt+F6 öffnet die lokalen Werkzeuge. F6 kehrt zum Fernbild zurück."));
        // Releases held keys remotely when the image loses focus, so no modifier stays down on the
        // other side.
        _bild.LostFocus += (_, _) => LasseTastenLos();
    }

    /// <summary>
    /// Tastatur am Fernbild. Haltetasten laufen als Paar aus Druecken und Loslassen, druckbare
    /// Tasten ohne Strg/Alt/Cmd als Text-Eingang.
    /// </summary>
    private void TastaturAnschliessen(Control fenster)
    {
        // Stops the handlers from being added twice when the same window is connected again.
        if (_tastaturFenster.TryGetValue(fenster, out _)) return;
        _tastaturFenster.Add(fenster, new object());
        fenster.AddHandler(
            InputElement.KeyDownEvent,
            (_, e) =>
            {
                if (e.Handled) return;
                if (!_rahmen.IsEffectivelyVisible) return;
                // On the desktop, with no modifiers held, F11 always switches full screen, and
                // Escape only leaves full screen. Held keys are released first.
                if (Desktop && global::Avalonia.Controls.TopLevel.GetTopLevel(fenster) is Window vollbildfenster
                    && e.KeyModifiers == KeyModifiers.None)
                {
                    if (e.Key == Key.F11 || (e.Key == Key.Escape && vollbildfenster.WindowState == WindowState.FullScreen))
                    {
                        LasseTastenLos();
                        vollbildfenster.WindowState = vollbildfenster.WindowState == WindowState.FullScreen
                            ? WindowState.Normal : WindowState.FullScreen;
                        e.Handled = true;
                        return;
                    }
                }
                var top = TopLevel.GetTopLevel(fenster);
                // The local focus shortcut is checked before anything goes to the session.
                if (top != null && LokalerFokuswechsel(e, top)) return;
                var sitzung = _sitzung;
                if (sitzung == null || !_bild.IsFocused) return;
                var code = Tastencode(e.Key);
                // Keys without a code are left unhandled, so local controls still receive them.
                if (code == 0) return;
                // Druckbare Tasten laufen als TEXT-EINGANG (char-Zweig unten) – ihr KeyDown an das Ziel
                // hingegen wuerde dort sofort zeichnen UND der Text-Eingang zeichnet dasselbe Zeichen
                // noch einmal (ein Druck = zwei Zeichen).
                if (!((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0)
                    && IstDruckbar(e.Key)) return;
                e.Handled = true;
                // `Add` returns false for a code already held, which happens on auto-repeat. A
                // repeated hold key is then not sent again, while other keys send a new press on
                // each repeat, for example an arrow key held down.
                if (_gedrueckteTasten.Add(code) || !IstHaltetaste(code))
                    sitzung.Tastencode(code, true);
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
        fenster.AddHandler(InputElement.KeyUpEvent,
            (_, e) =>
            {
                if (_sitzung is not { } s) return;
                var code = Tastencode(e.Key);
                // Only codes recorded as pressed are released. A printable key sent as text never
                // entered the set, so its KeyUp is ignored.
                if (code == 0 || !_gedrueckteTasten.Remove(code)) return;
                e.Handled = true;
                s.Tastencode(code, false);
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
        fenster.AddHandler(InputElement.TextInputEvent,
            (_, e) =>
            {
                if (_sitzung is not { } sitzung || !_bild.IsFocused || string.IsNullOrEmpty(e.Text)) return;
                // Kombinationen mit Strg/Alt/Cmd sind keine Schreibarbeit.
                if (_gedrueckteTasten.Overlaps([Strg, Alt, Win, 0x5C])) return;
                e.Handled = true;
                sitzung.Tippe(e.Text);
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
        if (fenster is WindowBase basisfenster)
        {
            basisfenster.Deactivated += (_, _) => LasseTastenLos();
            basisfenster.Activated += async (_, _) =>
            {
                // If a system refresh hook is set, it is awaited before the window's accessibility
                // settings are refreshed.
                if (Barrierefreiheit.SystemAktualisieren is { } abrufen) await abrufen();
                Barrierefreiheit.Aktualisieren(fenster);
            };
        }
    }

    /// <summary>
    /// Der örtliche Fokuswechsel: ⌘+⌥+⇧+F6 beim Mac, Strg+Alt+Umschalt+F6 anderswo öffnet die
    /// lokalen Werkzeuge; F6 allein kehrt zum Fernbild zurück.
    /// </summary>
    internal bool LokalerFokuswechsel(KeyEventArgs e, TopLevel fenster)
    {
        // If `DesktopAktiveSitzung` is set, the whole decision is passed to it.
        if (DesktopAktiveSitzung is { } anderes) return anderes.LokalerFokuswechsel(e, fenster);
        // Reacts only to F6, and only with a session or in preview.
        if (e.Key != Key.F6 || (_sitzung == null && !Vorschau)) return false;
        // Ctrl+Alt+Shift works on every system. macOS also accepts Command+Alt+Shift.
        if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift)
            || (OperatingSystem.IsMacOS() && e.KeyModifiers == (KeyModifiers.Meta | KeyModifiers.Alt | KeyModifiers.Shift)))
        {
            // Releasing first sends a release for every key held down for the shortcut. Clearing
            // the set means their later local KeyUps are ignored.
            LasseTastenLos();
            _werkzeugZeigen?.Invoke();
            // Focus moves to the disconnect button only if it is visible and enabled.
            if (_trennenKnopf is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } knopf) knopf.Focus(NavigationMethod.Tab);
            e.Handled = true;
            return true;
        }
        // Plain F6 returns to the image only while the image is unfocused and visible. With the
        // image focused this returns false, so the KeyDown handler goes on and sends F6 (0x75) to
        // the session.
        if (e.KeyModifiers == KeyModifiers.None && !_bild.IsFocused && _bild.IsEffectivelyVisible)
        {
            _werkzeugSchliessen?.Invoke();
            _bild.Focus(NavigationMethod.Tab);
            e.Handled = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sends a release for every held code and then empties the set. After that, KeyUps for those
    /// keys find nothing to remove and are dropped.
    /// </summary>
    private void LasseTastenLos()
    {
        // KeyUp-Paar ans Gegenueber – sonst stecken Steuerung/Alt/Win/Umschalt dort fest.
        if (_sitzung is { } s) foreach (var c in _gedrueckteTasten) s.Tastencode(c, false);
        _gedrueckteTasten.Clear();
    }

    /// <summary>
    /// Hold keys are the Umschalt-to-Alt range, 0x14 (Caps Lock, as `Tastencode` maps it), Win and
    /// 0x5C. The KeyDown handler does not resend these on auto-repeat.
    /// </summary>
    private static bool IstHaltetaste(int vk)
        => vk is >= Umschalt and <= Alt or 0x14 or Win or 0x5C;

    /// <summary>
    /// Taste, die auf diesem Rechner ein Zeichen ergibt; sie geht als Text-Eingang hinueber.
    /// </summary>
    private static bool IstDruckbar(Key k)
        => k is >= Key.A and <= Key.Z or >= Key.D0 and <= Key.D9 or >= Key.NumPad0 and <= Key.NumPad9
            or Key.Space or Key.OemPlus or Key.OemMinus or Key.OemPeriod or Key.OemComma or Key.Oem1
            or Key.Oem2 or Key.Oem3 or Key.Oem4 or Key.Oem5 or Key.Oem6 or Key.Oem7 or Key.Oem8 or Key.Multiply
            or Key.Add or Key.Subtract or Key.Divide or Key.Decimal or Key.AbntC1 or Key.AbntC2 or Key.Oem102;

    /// <summary>
    /// Returns 0 for keys it does not map. For example, Key.C gives 0x41 + 2 = 0x43, NumPad3 gives
    /// 0x63, and F6 gives 0x70 + 5 = 0x75.
    /// </summary>
    private int Tastencode(Key k)
    {
        // Buchstaben, Ziffern und F-Tasten liegen kontinuierlich.
        if (k >= Key.A && k <= Key.Z) return 0x41 + (k - Key.A);
        if (k >= Key.D0 && k <= Key.D9) return 0x30 + (k - Key.D0);
        if (k >= Key.NumPad0 && k <= Key.NumPad9) return 0x60 + (k - Key.NumPad0);
        if (k >= Key.F1 && k <= Key.F24) return 0x70 + (k - Key.F1);
        // Reads the target system of the current session. Without a session it is false.
        bool mac = _sitzung?.Zielsystem == "macos";
        // The switch picks the first matching arm. On a non-macOS machine the Win keys go as Win
        // and 0x5C. On macOS, Command goes as Strg. Ctrl goes as Win only when both machines run
        // macOS, and otherwise as Strg.
        return k switch
        {
            Key.Back => 0x08, Key.Tab => 0x09, Key.Enter => 0x0D, Key.Escape => 0x1B,
            Key.Space => 0x20, Key.PageUp => 0x21, Key.PageDown => 0x22, Key.End => 0x23, Key.Home => 0x24,
            Key.Left => 0x25, Key.Up => 0x26, Key.Right => 0x27, Key.Down => 0x28,
            Key.Insert => 0x2D, Key.Delete => 0x2E,
            Key.CapsLock => 0x14, Key.PrintScreen => 0x2C,
            Key.LeftShift or Key.RightShift => Umschalt,
            // Unter macOS geht die Befehlstaste als Strg hinueber.
            Key.LWin when !OperatingSystem.IsMacOS() => Win, Key.RWin when !OperatingSystem.IsMacOS() => 0x5C,
            Key.LWin or Key.RWin => Strg,
            Key.LeftCtrl or Key.RightCtrl => OperatingSystem.IsMacOS() && mac ? Win : Strg, Key.LeftAlt or Key.RightAlt => Alt,
            Key.Multiply => 0x6A, Key.Add => 0x6B, Key.Subtract => 0x6D, Key.Decimal => 0x6E, Key.Divide => 0x6F,
            _ => 0,
        };
    }
    private async Task AnmeldungAbschliessenAsync(DirectoryCatalog katalog, string konto, string art)
    {
        // Hosts are fetched before anything changes. If this throws, the old catalog and account
        // stay in place.
        var hosts = await katalog.FetchAsync();
        // The previous catalog is disposed only after the new one has loaded its hosts, and the
        // new one replaces it.
        _katalog?.Dispose();
        _katalog = katalog;
        _konto = konto;
        Anmeldeart = art;
        _geraete = await GeraetelisteAsync(_katalog, hosts);
        GeraetebilderHolenAsync(_katalog, _geraete);
        // The account and token are stored as one string joined by a newline, and only when a
        // store exists and the token is not empty.
        if (Ausweisablage != null && await katalog.HoleTokenAsync() is { Length: > 0 } token)
            Ausweisablage.Schreibe(_konto + "\n" + token);
        await TelefonpflichtPruefenAsync(katalog);
        // The first view is shown only after the phone requirement check has finished.
        Zeige(0);
    }

    /// <summary>Verweis ohne Umrandung.</summary>
    private static Button Verweis(string text) => new()
    {
        Content = text, FontSize = 14, Foreground = Skin.Action,
        Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Center,
        Padding = new(8, 4)
    };

    /// <summary>Kurze Erklärung direkt über den Feldern.</summary>
    private static TextBlock Hinweis(string text) => new()
    {
        Text = text, Foreground = Skin.Subtle, FontSize = 14, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Konto anlegen.
    /// </summary>
    private global::Avalonia.Controls.Control Registrierungsmaske(Action zurueck)
    {
        // Starts as an introduction and is then overwritten with every status and error message of
        // the form.
        var zustand = Hinweis(Sprache.T("Ein Konto für alle Geräte: Windows, Mac, Linux, iPhone und Android."));
        var name = Feld(Sprache.T("Vor- und Nachname"));
        var email = Feld(Sprache.T("E-Mail"));
        var kennwort = Feld(Sprache.T("Kennwort"), '•');
        var wiederholt = Feld(Sprache.T("Kennwort wiederholen"), '•');
        var weichKennwort = new TextBlock
        {
            Text = Sprache.T("Mindestens 12 Zeichen mit Groß- und Kleinbuchstaben, Ziffer und Sonderzeichen."),
            Foreground = Skin.Subtle, FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap
        };
        var mensch = new Menschzeile(Vermittlung);
        var knopf = Knopf(Sprache.T("Konto anlegen"));
        knopf.Click += async (_, _) =>
        {
            var adresse = (email.Text ?? "").Trim();
            if (adresse.Length == 0 || (kennwort.Text ?? "").Length == 0)
            {
                zustand.Text = Sprache.T("Bitte E-Mail und Kennwort angeben.");
                return;
            }
            int atStelle = adresse.IndexOf('@');
            if (atStelle > 0 && adresse.AsSpan(0, atStelle).Contains('+'))
            {
                zustand.Text = Sprache.T("Bitte eine echte E-Mail-Adresse ohne Zusatz verwenden. Adressen mit „+“ vor dem @ sind nicht möglich.");
                return;
            }
            if ((kennwort.Text ?? "") != (wiederholt.Text ?? ""))
            {
                zustand.Text = Sprache.T("Die beiden Kennwörter stimmen nicht überein.");
                return;
            }
            if (!mensch.Angehakt)
            {
                zustand.Text = Sprache.T("Bitte „Ich bin ein Mensch“ anhaken.");
                return;
            }
            // The button stays disabled while the request runs, so a second click cannot start a
            // second registration.
            knopf.IsEnabled = false;
            DirectoryCatalog? katalog = null;
            try
            {
                zustand.Text = Sprache.T("Lege das Konto an …");
                // The catalog is kept in `katalog` so that, after any failure, it can be compared
                // with `_katalog` and disposed if the sign-in did not take it over.
                katalog = new DirectoryCatalog(Vermittlung, adresse, kennwort.Text ?? "");
                // A blank name is sent as null, and any other name is trimmed. The human-check
                // answer is awaited while the arguments are evaluated.
                await katalog.RegisterAccountAsync(string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim(), default, await mensch.NimmAsync());
                await AnmeldungAbschliessenAsync(katalog, adresse, "kennwort");
                Protokoll?.Invoke("Konto angelegt");
            }
            catch (MenschpruefungException fehler)
            {
                // A failed human check resets the check, so the user has to confirm again.
                zustand.Text = Menschzeile.Meldung(fehler);
                mensch.Zuruecksetzen();
            }
            catch (Exception fehler)
            {
                // The exception message also goes through `Sprache.T`.
                zustand.Text = Sprache.T("Konto nicht angelegt: ") + Sprache.T(fehler.Message);
            }
            // A catalog the sign-in did not take over is released.
            if (katalog != _katalog) katalog?.Dispose();
            // Both password fields are cleared after every attempt, whether it worked or failed.
            kennwort.Text = wiederholt.Text = "";
            knopf.IsEnabled = true;
        };
        var verweis = Verweis(Sprache.T("Ich habe schon ein Konto"));
        verweis.Click += (_, _) => zurueck();
        // Title, the card holding the form, and the link back to sign-in, stacked vertically.
        var spalte = new StackPanel
        {
            Spacing = 16,
            Children = { Titel(Sprache.T("Konto anlegen")), Karte(new StackPanel
            {
                Spacing = 12,
                Children = { zustand, name, email, kennwort, wiederholt, weichKennwort, mensch.Element, knopf }
            }), verweis }
        };
        return spalte;
    }
}
