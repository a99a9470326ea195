/*
 * Builds the mobile header bar, decides which navigation bar and page are shown for a tab, and
 * supplies shared building blocks: cards, titles, input fields with a reveal button, primary
 * buttons and provider buttons. Kopf fills the shared _kopf border and keeps the account and
 * appearance buttons in _kontoknopf and _darstellungsknopf. Zeige then shows or hides those
 * buttons and swaps the contents of _leiste and _seite. Until sign-in is complete, Zeige shows a
 * sign-in or phone mask instead of a tab. Zeige can only toggle the header buttons after Kopf has
 * stored them.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ElvaVik.DeviceDirectory.Client;
using Avalonia.Platform;
namespace ElvaVik.Probe.Avalonia;
public sealed partial class App : Application
{
    /// <summary>
    /// On desktop this hands over to DesktopKopf. Otherwise it builds a DockPanel with the account,
    /// appearance and hint buttons docked right, plus the logo, and places it in _kopf.
    /// </summary>
    private Control Kopf()
    {
        // Everything below runs only when Desktop is false, so the button fields are assigned here
        // only on the mobile path.
        if (Desktop) return DesktopKopf();
        using Stream logo = AssetLoader.Open(new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Assets/logo.png"));
        Image grafik = new() { Source = new Bitmap(logo), Height = 34, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform };
        Button avatar = new() { Name = "Kontoknopf", Width = 44, Height = 44, Padding = new Thickness(0), CornerRadius = new CornerRadius(22), Background = Skin.Selected, BorderBrush = Skin.Action, BorderThickness = new Thickness(1.5), VerticalAlignment = VerticalAlignment.Center, Content = _avatarText };
        AutomationProperties.SetName(avatar, Sprache.T("Konto"));
        // Kept so that Zeige can reset its accessible name and hide it before sign-in.
        _kontoknopf = avatar;
        // The account menu is built anew on every click rather than once.
        avatar.Click += (_, _) => DesktopKontomenue().ShowAt(avatar);
        DockPanel.SetDock(avatar, Dock.Right);
        Button farbe = new() { Name = "Darstellungsknopf", Width = 44, Height = 44, Padding = new Thickness(0), CornerRadius = new CornerRadius(22), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Content = Symbol.Zeichne("M12,3 A9,9 0 1 0 12,21 A2,2 0 0 0 13.5,17.7 A1.8,1.8 0 0 1 15,14.8 H17 A4,4 0 0 0 21,10.8 C21,6.4 17,3 12,3 Z M7.5,12.5 A1.2,1.2 0 1 1 7.49,12.5 Z M9.5,8 A1.2,1.2 0 1 1 9.49,8 Z M14.5,8 A1.2,1.2 0 1 1 14.49,8 Z", new SolidColorBrush(Color.Parse("#E2E8F0")), 22, 1.6) };
        AutomationProperties.SetName(farbe, F("darstellung"));
        // The flyout is rebuilt on every click, so the highlight and check mark always reflect the
        // current _schema.
        farbe.Click += (_, _) =>
        {
            StackPanel inhalt = new() { Spacing = 2, MinWidth = 200 };
            Flyout menue = new() { Placement = PlacementMode.BottomEdgeAlignedRight, Content = inhalt };
            // The four schemes are listed in a fixed order: system, light, dark, turquoise.
            foreach ((Skin.Schema schema, string bezeichnung) in new (Skin.Schema, string)[] { (Skin.Schema.System, Sprache.T("Wie das System")), (Skin.Schema.Hell, Sprache.T("Hell")), (Skin.Schema.Dunkel, Sprache.T("Dunkel")), (Skin.Schema.Tuerkis, Sprache.T("Türkis")) })
            {
                // At most one row matches _schema. That row gets the selected background, an
                // Action-coloured check mark and Action-coloured text; the other rows draw the
                // check in a transparent brush, which keeps every label at the same indent.
                bool gewaehlt = _schema == schema;
                Button zeile = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, MinHeight = 44, Background = gewaehlt ? Skin.Selected : Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8) };
                zeile.Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        Symbol.Zeichne("M5,12.5 L10,17.5 L19,7", gewaehlt ? Skin.Action : Brushes.Transparent, 18, 2),
                        new TextBlock { Text = bezeichnung, Foreground = gewaehlt ? Skin.Action : Skin.Ink, FontSize = 16, VerticalAlignment = VerticalAlignment.Center },
                    },
                };
                // The flyout closes first, then haptic feedback runs if a handler is set, and only
                // then is the scheme applied.
                zeile.Click += (_, _) => { menue.Hide(); Vibrieren?.Invoke(Spuerbar.Bestaetigung); SetzeSchema(schema); };
                inhalt.Children.Add(zeile);
            }
            menue.ShowAt(farbe);
        };
        DockPanel.SetDock(farbe, Dock.Right);
        _darstellungsknopf = farbe;
        Button hinweis = Familienhinweis();
        DockPanel.SetDock(hinweis, Dock.Right);
        // DockPanel docks children in the order they are added. The avatar goes rightmost, the
        // appearance button to its left, then the hint. The logo is added last, so it fills the
        // remaining space and stays left-aligned.
        DockPanel kopfZeile = new();
        kopfZeile.Children.Add(avatar);
        kopfZeile.Children.Add(farbe);
        kopfZeile.Children.Add(hinweis);
        kopfZeile.Children.Add(grafik);
        // The same _kopf border is reused and returned; only its child is replaced.
        _kopf.Child = kopfZeile;
        return _kopf;
    }
    /// Erst nach der Anmeldung ist die Navigation bedienbar.
    private bool NavigationFreigegeben => _geraete is not null && (_katalog is not null || Vorschau) && !_telefonFehlt;
    /// <summary>
    /// Tab numbers used here: 0 overview, 1 connect, 2 history, 4 sharing, 5 family, 6 desktop log,
    /// 7 device management. Every other value, including 3, falls through to Mehrseite.
    /// </summary>
    private void Zeige(int reiter)
    {
        // Nur die reine Reiter-Navigation schließt die Bearbeitung.
        if (reiter != _reiter) _bearbeitungsfensterZu?.Invoke();
        // The accessible name is set again on every call.
        if (_kontoknopf is not null) AutomationProperties.SetName(_kontoknopf, Sprache.T("Konto"));
        // Erst nach der Anmeldung bedienbar: vorher nur die Anmeldemaske.
        if (_kontoknopf is not null) _kontoknopf.IsVisible = NavigationFreigegeben;
        if (_darstellungsknopf is not null) _darstellungsknopf.IsVisible = NavigationFreigegeben;
        // With a separate desktop settings window open, tab 3 only refreshes that window. It
        // returns before _reiter, the header, the bar or the page change.
        if (Desktop && _desktopEinstellungsfenster is { } fenster && reiter == 3 && NavigationFreigegeben)
        {
            fenster.Content = DesktopEinstellungen();
            return;
        }
        // The header is disabled until navigation is allowed.
        _kopf.IsEnabled = NavigationFreigegeben;
        // Before sign-in, _reiter becomes -1, so no tab counts as selected. The bar is disabled,
        // and on desktop also dimmed. If devices and a catalog (or preview) are present but
        // _telefonFehlt is true, the phone mask is shown; in every other case the sign-in mask is
        // shown.
        if (!NavigationFreigegeben)
        {
            _reiter = -1;
            if (Desktop) DesktopRahmenAktualisieren();
            _avatarText.Text = "?";
            Control leiste = Desktop ? DesktopNavigation() : UntereLeiste();
            leiste.IsEnabled = false;
            if (Desktop) leiste.Opacity = 0.6;
            _leiste.Child = leiste;
            _seite.Child = _telefonFehlt && _geraete is not null && (_katalog is not null || Vorschau) ? Telefonpflichtmaske() : Anmeldemaske();
            return;
        }
        // Nach der Anmeldung hat ein gemerkter Reiter Vorrang.
        if (_desktopAlarmWartet && _katalog is not null) { _desktopAlarmWartet = false; reiter = 5; }
        if (_familienLinkWartet && _katalog is not null) { _familienLinkWartet = false; _einstellungenReiter = 3; reiter = 3; }
        _reiter = reiter;
        // Der Avatar zeigt den Anfangsbuchstaben des Kontos.
        if (Desktop) DesktopRahmenAktualisieren();
        // The initial is the first character after trimming, upper-cased without culture rules.
        // For example, " anna " gives "A", while an empty or whitespace-only account gives "?".
        _avatarText.Text = _konto.Trim() is { Length: > 0 } kontoText ? char.ToUpperInvariant(kontoText[0]).ToString() : "?";
        // The bar is rebuilt after _reiter has been updated.
        _leiste.Child = Desktop ? DesktopNavigation() : UntereLeiste();
        if (_wartenderLink is { } link)
        {
            // A pending link shows the add page with the link's Kennung and Code instead of any
            // tab. It returns without touching the page switch below.
            if (_geraete is not null) { _seite.Child = Hinzufuegeseite(link.Kennung, link.Code); return; }
            reiter = 0;
            _reiter = reiter;
            _leiste.Child = Desktop ? DesktopNavigation() : UntereLeiste();
        }
        // Guarded cases fall through when their condition fails. Tab 4 without HostStarten and tab
        // 6 off desktop both reach Mehrseite, and tab 5 without a catalog or preview shows the
        // sign-in mask. Both tab-0 pages are wrapped in MitAktualisierung.
        _seite.Child = reiter switch
        {
            0 when _geraete is null => MitAktualisierung(Anmeldemaske()),
            0 => MitAktualisierung(Desktop ? DesktopUebersicht() : Uebersicht.Baue(_geraete, Verbinde)),
            1 => Verbindenseite(),
            2 => Verlaufseite(),
            6 when Desktop => DesktopProtokollseite(),
            7 => Geraeteverwaltungsseite(),
            4 when HostStarten is not null => Freigabeseite(),
            5 when _katalog is not null || Vorschau => Familienbereich(),
            5 => Anmeldemaske(),
            _ => Mehrseite(),
        };
    }

    /// Desktopfläche: die Geräteliste.
    private Control DesktopUebersicht() => new Grid { Margin = new Thickness(20), Children = { DesktopGeraeteliste() } };

    /// <summary>
    /// Borderless card with a large corner radius of 22, unlike Karte, which has a thin soft border
    /// and a radius of 12.
    /// </summary>
    private static Border Einstellungskarte(Control inhalt) => new()
    {
        Background = Skin.Panel,
        BorderThickness = new Thickness(0),
        CornerRadius = new CornerRadius(22),
        Padding = new Thickness(16, 14),
        Child = inhalt,
    };

    private static Border Karte(Control inhalt) => new()
    {
        Background = Skin.Panel,
        BorderBrush = Skin.BorderSoft,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(16),
        Child = inhalt,
    };

    /// <summary>
    /// Section heading: 22-point, semibold, in the Action brush.
    /// </summary>
    private static TextBlock Titel(string text) => new() { Text = text, Foreground = Skin.Action, FontSize = 22, FontWeight = FontWeight.SemiBold };

    /// Kennwortfelder bekommen das Auge.
    private static TextBox Feld(string hinweis, char? verdeckt = null)
    {
        // Every field gets the same paper background, border and padding, whether it is masked or
        // not.
        TextBox feld = new() { PlaceholderText = hinweis, FontSize = 16, Background = Skin.Paper, BorderBrush = Skin.Border, Foreground = Skin.Ink, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 11) };
        FertigTaste(feld);
        // Only a supplied mask character turns this into a password field with the eye button.
        // Once the eye has revealed the text, it masks it again with '•' regardless of the
        // character passed here.
        if (verdeckt is { } zeichen)
        {
            feld.PasswordChar = zeichen;
            feld.InnerRightContent = Kennwortauge(feld);
        }
        return feld;
    }

    /// Auge-Taste für Kennwortfelder.
    private static Control Kennwortauge(TextBox feld)
    {
        // The eye icon is parsed from the AugeOffen path data and scaled uniformly to a width of
        // 19.
        global::Avalonia.Controls.Shapes.Path zeichen = new() { Data = global::Avalonia.Media.Geometry.Parse(AugeOffen), Stroke = Skin.Subtle, StrokeThickness = 1.7, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Width = 19, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // Focusable is false, so clicking the eye does not take keyboard focus away from the
        // field.
        Button taste = new() { Content = zeichen, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Focusable = false, Padding = new Thickness(10, 6), Margin = new Thickness(0, 0, 2, 0), VerticalAlignment = VerticalAlignment.Stretch, Cursor = new Cursor(StandardCursorType.Hand) };
        ToolTip.SetTip(taste, Sprache.T("Kennwort anzeigen"));
        AutomationProperties.SetName(taste, Sprache.T("Kennwort anzeigen"));
        // Shared by the click, text-change and detach handlers; it holds the pending re-mask
        // timer, if any.
        IDisposable? uhr = null;
        taste.Click += (_, _) =>
        {
            // Cancelling the previous timer restarts the five-second window. For example, clicks
            // at 0 s and 3 s keep the text visible until 8 s.
            uhr?.Dispose();
            feld.PasswordChar = '\0';
            uhr = DispatcherTimer.RunOnce(() => feld.PasswordChar = '•', TimeSpan.FromSeconds(5)); // nach fünf Sekunden wieder verdeckt
        };
        // Typing masks the text only while it is revealed, that is, while PasswordChar is '\0'.
        // The pending timer is cancelled at the same time.
        feld.TextChanged += (_, _) => { if (feld.PasswordChar is '\0') { uhr?.Dispose(); feld.PasswordChar = '•'; } }; // tippen heißt: wieder verdeckt
        feld.DetachedFromVisualTree += (_, _) => uhr?.Dispose(); // die Seite wechselt: der Takt darf nicht weiterlaufen
        return taste;
    }

    /// <summary>
    /// Primary action button: it stretches to the full width and centres its text, using the
    /// OnAction/Action colours.
    /// </summary>
    private static Button Knopf(string text)
    {
        return new()
        {
            Content = text,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Skin.OnAction,
            Background = Skin.Action,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
        };
    }

    /// Anbieterknopf im Anbieterstil: weiße Fläche mit Rahmen, Anbieter-Farblogo links.
    private static Button Anbieterknopf(string anbieter, string text)
    {
        // The icon is read from Assets/{anbieter}-72.png in this assembly. For example, anbieter
        // "x" loads Assets/x-72.png.
        string name = typeof(App).Assembly.GetName().Name!;
        using Stream bild = AssetLoader.Open(new Uri($"avares://{name}/Assets/{anbieter}-72.png"));
        Grid inhalt = new();
        // The icon sits 11 pixels in from the left edge. The text has a 35-pixel margin on both
        // sides, so the centred label never overlaps the icon.
        inhalt.Children.Add(new Image { Source = new Bitmap(bild), Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(11, 0, 0, 0) });
        inhalt.Children.Add(new TextBlock { Text = text, FontSize = 14, FontWeight = FontWeight.Medium, Foreground = Brush.Parse("#3c4043"), Margin = new Thickness(35, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        Button knopf = new() { Content = inhalt, Height = 40, MinHeight = 40, Padding = new Thickness(0), Background = Brushes.White, Foreground = Brush.Parse("#3c4043"), BorderBrush = Brush.Parse("#dadce0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
        AutomationProperties.SetName(knopf, text);
        // Beim Zeigen und Drücken bleibt die Fläche weiß, nur der Rahmen färbt sich.
        foreach (string zustand in new[] { ":pointerover", ":pressed" })
        {
            // Each style is added only to this button. For the given pseudo-class, it targets the
            // ContentPresenter inside the button's template, keeping its background white and
            // switching the border to blue.
            Style zeigt = new(x => x.OfType<Button>().Class(zustand).Template().OfType<ContentPresenter>());
            zeigt.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.White));
            zeigt.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, Brush.Parse("#4285f4")));
            knopf.Styles.Add(zeigt);
        }
        return knopf;
    }
}
