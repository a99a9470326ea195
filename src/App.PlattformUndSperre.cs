/*
 * Defines the platform hooks that the host fills in as static delegates and flags, and an app lock
 * that covers the visible content with a lock screen when the app is sent to the background. It
 * also builds several interface pieces: the remote keyboard button, the status hint, the
 * disconnect overlay, the session PIN prompt, the sign-out panel and the account deletion panel.
 * The lock state is shared by ZeigeRahmen, SperrenMitAbfrage, GibSperreFrei and EntsperrenAsync
 * through _gesperrt, _vorSperre, _pruefeGerade, _entsperrversuch and _imHintergrund. Content that
 * arrives while the app is locked is parked and shown again on unlock. SperreAnschliessen routes
 * lifecycle events to PlattformHintergrund and PlattformBereit. Each unlock attempt carries a
 * number, so a stale result cannot uncover the content.
 */
using System.IO;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    public static Func<Action<byte[], int, int>, string>? Probebild { get; set; }
    /// <summary>
    /// Log sink for errors in this file; calls are null-conditional, so while it is unset the
    /// messages are dropped.
    /// </summary>
    public static Action<string>? Protokoll { get; set; }

    /// <summary>Hier wird wirklich etwas per Fernsteuerung übertragen — deshalb nur auf ausdrücklichen Wunsch.</summary>
    public static bool Vorschau { get; set; }

    /// <summary>Die Schutzleisten beim Übertragen freihalten.</summary>
    public static bool RaenderSelbstFreihalten { get; set; }

    /// <summary>Liefert die Softwaredekodierung; leer, solange keine bekannt ist.</summary>
    public static Func<Action<byte[], int, int>, ILiveDekoder>? LiveDekoder { get; set; }

    /// <summary>Gemerkte Anmeldung — Desktop liest sie aus der Datei, Android aus dem SharedPreferences.</summary>
    public static IAusweisablage? Ausweisablage { get; set; }

    /// <summary>Strategie je Plattform — der Grundsatz („Fernwartung sperrt sich“) ist überall gleich.</summary>
    public static Func<Task<bool>>? Geraetesperre { get; set; }

    /// <summary>Vom Betriebssystem vorgegebene Grenzen. Nur auf Android setzbar.</summary>
    public static Func<Sperrbereitschaft>? Geraetesperrstatus { get; set; }
    public static Action<bool>? BildschirmWach { get; set; }

    /// <summary>Sitzungsbegleitung (Android): der Überbau richtet Übertragung, Wachhalten und Meldung darauf; setzt
    /// der Grundbau nicht, läuft die Fernsitzung wie bisher ohne sie.</summary>
    public static Func<string, Action, IDisposable>? Sitzungsbegleitung { get; set; }

    public static Action<int>? Vibrieren { get; set; }

    /// <summary>Deutsche Beschreibung des Geräts für den Anzeigenamen.</summary>
    public static Func<string>? Systembeschreibung { get; set; }

    /// <summary>Systemmeldung — meldet, wenn etwas im Hintergrund geschieht.</summary>
    public static Action<string, string>? Systemmeldung { get; set; }
    /// <summary>Ob Meldungen der App erlaubt sind.</summary>
    public static Func<bool>? MeldungenErlaubt { get; set; }

    public static Action? MeldungenFreigeben { get; set; }

    /// <summary>War beim letzten Öffnen ein Alarm beteiligt?</summary>
    public static bool AusAlarmGeoeffnet { get; set; }

    public static Action<string>? AppSymbolSetzen { get; set; }
    public static Func<string>? AppSymbolAktuell { get; set; }
    public static bool AppSymbolFolgtSystem { get; set; }

    /// <summary>Die Sperrwahl ist eine Wahl, keine Notlösung: abschaltbar, damit
    /// Schutzengel einen Kollegen an seinem verriegelten Rechner bedienen kann. Die
    /// Voreinstellung bleibt aus → standardmäßig sperrt die Software, bis ausdrücklich
    /// anders gewählt. Liegt als Datei daneben, damit sie nach einem Update erhalten
    /// bleibt.</summary>
    static string SperreAusDatei => Einstellungsdatei("elvavik-sperre-aus");
    /// <summary>Steht nichts im Weg, schließt die Sperre.</summary>
    static bool SperreAn
    {
        // The lock is on whenever the marker file is absent, and an IOException also counts as on,
        // so a failed check leans towards locking.
        get
        {
            try { return !File.Exists(SperreAusDatei); }
            catch (IOException) { return true; }
        }
        // Turning the lock on deletes the marker; turning it off creates the directory first and
        // then the file, whose text is never read because only its existence counts. An
        // IOException is only logged, so the switch can silently keep its old state.
        set
        {
            try
            {
                if (value) File.Delete(SperreAusDatei);
                else { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SperreAusDatei)!); File.WriteAllText(SperreAusDatei, "aus"); }
            }
            catch (IOException err) { Protokoll?.Invoke("Sperre-Schalter: " + err.Message); }
        } }
    /// <summary>
    /// A login counts as remembered only when the store exists and Lies returns a non-empty value;
    /// otherwise SperrenMitAbfrage never locks.
    /// </summary>
    static bool AnmeldungGemerkt => Ausweisablage?.Lies() is { Length: > 0 };

    void ZeigeRahmen(Control inhalt)
    {
        // While locked, new content only replaces the restore target, so the last call before
        // unlocking decides what appears afterwards.
        if (_gesperrt) { _vorSperre = inhalt; return; }   // während der Sperre bleibt es beim Vorhang
        _rahmen.Child = inhalt;
    }

    void Sperren() => SperrenMitAbfrage(true);
    void SperrenMitAbfrage(bool abfragen)
    {
        // The _gesperrt check matters: locking twice would store the lock screen itself in
        // _vorSperre and lose the real content.
        if (Geraetesperre is null || !SperreAn || _gesperrt || !AnmeldungGemerkt) return;
        _gesperrt = true;
        _vorSperre = _rahmen.Child;
        _rahmen.Child = Sperrbild();
        // Background callers pass false; the prompt is then started later from PlattformBereit
        // once the app is in the foreground.
        if (abfragen && !_imHintergrund) _ = EntsperrenAsync();
    }

    void GibSperreFrei()
    {
        if (!_gesperrt) return;
        // Raising the counter makes any pending EntsperrenAsync see a different number, so its
        // late result neither unlocks nor shows an error.
        _entsperrversuch++;   // ein Versuch aus der Zeit des Verlassens darf später nicht mehr aufdecken
        _pruefeGerade = false;
        _gesperrt = false;
        _rahmen.Child = _vorSperre;   // so wie vorher — die Übertragung lief im Hintergrund weiter
        _vorSperre = null;
    }

    async Task EntsperrenAsync(bool erneut = false)
    {
        // A null GeraetesperreBereit counts as ready; only an explicit false postpones the prompt.
        if (_imHintergrund || GeraetesperreBereit?.Invoke() == false) return;
        // _pruefeGerade blocks a second concurrent prompt unless erneut is true; the newer attempt
        // then takes a higher number and the older one is ignored.
        if (!_gesperrt || (_pruefeGerade && !erneut) || Geraetesperre is not { } sperre) return;
        _pruefeGerade = true;
        // Example: if the counter was 3, this attempt is 4; if GibSperreFrei or another attempt
        // raises it to 5 while the await runs, attempt 4 returns without effect.
        var versuch = ++_entsperrversuch;
        // An exception from the platform strategy keeps the lock; only the current attempt reports
        // it and clears _pruefeGerade, so a superseded attempt cannot reset the flag of a newer
        // one.
        try
        {
            bool frei = await sperre();
            // Going to the background during the await also discards the result, leaving the lock
            // screen in place.
            if (versuch != _entsperrversuch || _imHintergrund) return;   // mittlerweile anders entschieden
            if (!frei) { ZeigeSperrfehler(); return; }   // die Sperre bleibt zu
            // Restores the parked content like GibSperreFrei, but without raising the counter,
            // because this attempt is itself the latest.
            _gesperrt = false;
            _rahmen.Child = _vorSperre;
            _vorSperre = null;
        }
        catch (Exception) { if (versuch == _entsperrversuch) ZeigeSperrfehler(); }
        finally { if (versuch == _entsperrversuch) _pruefeGerade = false; }
    }

    /// <summary>Die Sperre reagiert darauf, dass die Anwendung nicht mehr im Vordergrund ist.</summary>
    void SperreAnschliessen()
    {
        if (Geraetesperre is null) return;
        // Without an IActivatableLifetime no lifecycle hooks are attached, and locking then
        // happens only through direct calls.
        if (TryGetFeature(typeof(IActivatableLifetime)) is not IActivatableLifetime lebensdauer) return;
        lebensdauer.Deactivated += (_, e) =>
        {
            // Only background deactivation locks; other activation kinds are ignored.
            if (e.Kind == ActivationKind.Background) PlattformHintergrund();
        };
        lebensdauer.Activated += (_, e) => { if (e.Kind == ActivationKind.Background) PlattformBereit(); };
    }

    public static Func<bool>? GeraetesperreBereit { get; set; }

    public void PlattformHintergrund()
    {
        _imHintergrund = true;
        // An unlock attempt only runs while the app is already locked, so locking is skipped
        // during it.
        if (!_pruefeGerade) SperrenMitAbfrage(false);
    }

    public void PlattformBereit()
    {
        // Remembers whether the app came back from the background, because only that case locks
        // again.
        bool war = _imHintergrund;
        _imHintergrund = false;
        AktualisiereGeraetesperrhinweis();
        // Aus dem Hintergrund zurück: gesperrt bleibt es.
        if (war) SperrenMitAbfrage(false);
        // Covers both a fresh lock and one that was still closed; the check on _pruefeGerade
        // avoids opening a second prompt.
        if (_gesperrt && !_pruefeGerade) _ = EntsperrenAsync();
    }

    /// <summary>Plattformhilfe: Anmeldung über den Browser.</summary>
    public static Func<System.Uri, string, Task<System.Uri>>? Browseranmeldung { get; set; }

    public static Func<string, System.Threading.CancellationToken, Task<Kern.GoogleHandy.Ergebnis>>? GoogleDesktop { get; set; }

    /// <summary>Touchpad-Modus: die Fläche des Bildes wird zum Trackpad.</summary>
    private static bool Touchpad { get; set; }
    /// <summary>
    /// Stores the pointer position and asks for a redraw through ZeichneZeiger if a handler is set.
    /// </summary>
    private void SetzeZeiger((double, double)? stelle)
    {
        _zeigerstelle = stelle;
        ZeichneZeiger?.Invoke();
    }

    Control Tastaturknopf()
    {
        // A 1×1 transparent text box receives input from the system keyboard; the toolbar button
        // only gives it focus.
        var feld = new TextBox
        {
            Width = 1,
            Height = 1,
            Opacity = 0,
            AcceptsReturn = false,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        AutomationProperties.SetName(feld, Sprache.T("Tastatur"));
        KeyboardNavigation.SetIsTabStop(feld, false);
        // Each change is forwarded and the box is then cleared, so text never builds up; the
        // TextChanged raised by clearing hits the empty-text return.
        feld.TextChanged += (_, _) =>
        {
            string? text = feld.Text;
            if (text is not { Length: > 0 } || _sitzung is null) return;
            // TippeMitHaltetasten gets the text first; plain typing is used only when it returns
            // false.
            if (!TippeMitHaltetasten(text)) _sitzung.Tippe(text);
            feld.Text = "";
        };
        feld.KeyDown += (_, e) =>
        {
            // The values match Windows virtual-key codes, for example Enter gives 13 and Left
            // gives 37; any other key maps to 0.
            int vk = e.Key switch
            {
                Key.Back => 8,
                Key.Tab => 9,
                Key.Enter => 13,
                Key.Escape => 27,
                Key.Left => 37,
                Key.Up => 38,
                Key.Right => 39,
                Key.Down => 40,
                Key.Delete => 46,
                _ => 0,
            };
            // Unmapped keys are left alone so they arrive as text; mapped keys are marked handled
            // so the box does not edit itself as well.
            if (vk == 0 || _sitzung is null) return;
            e.Handled = true;
            SendeTasteMitHaltetasten(vk);
        };
        var knopf = Leistenknopf("M2.5,6.5 H21.5 V17.5 H2.5 Z M6,10 H6.5 M9.5,10 H10 M13,10 H13.5 M16.5,10 H17 M7.5,14 H16.5", Sprache.T("Tastatur"));
        knopf.Click += (_, _) => feld.Focus();
        feld.HorizontalAlignment = HorizontalAlignment.Left;
        feld.VerticalAlignment = VerticalAlignment.Top;
        // Not hit-testable, so the invisible box never catches pointer input and can only get
        // focus through the button.
        feld.IsHitTestVisible = false;
        _tastaturfeld = feld;
        SondertastenAnschliessen(feld);
        return knopf;
    }

    Border Hinweis()
    {
        // Built once and cached; it wraps the shared _hinweisText, which ZeigeZustand rewrites.
        return _hinweis ??= new Border
        {
            Background = new SolidColorBrush(Color.Parse("#E604353A")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 2),
            IsVisible = false,
            IsHitTestVisible = false,
            Child = _hinweisText,
        };
    }

    /// <summary>
    /// Null hides the ring and the hint and turns the pointer white; any text shows both and
    /// colours the pointer with the action colour.
    /// </summary>
    void ZeigeZustand(string? text)
    {
        _ring.Stroke = Skin.Action;
        _ring.IsVisible = text is not null;
        Hinweis().IsVisible = text is not null;
        _hinweisText.Text = text ?? "";
        _zeiger.Fill = text is not null ? Skin.Action : Brushes.White;
        ZeichneZeiger?.Invoke();
    }

    /// <summary>
    /// The overlay starts hidden; the delegate returned in zeigen fills in the reason and makes it
    /// visible, and the two buttons call the given callbacks.
    /// </summary>
    Border BaueEndfeld(out Action<string> zeigen, Func<Task> zurListe, Action neuVerbinden)
    {
        var titel = new TextBlock
        {
            Text = Sprache.T("Getrennt"),
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var grund = new TextBlock
        {
            FontSize = 15,
            Foreground = new SolidColorBrush(Color.Parse("#E5E7EB")),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var neu = Knopf(Sprache.T("Neu verbinden"));
        neu.Click += (_, _) => neuVerbinden();
        var liste = Knopf(Sprache.T("Zur Geräteliste"));
        liste.Click += async (_, _) => await zurListe();
        var spalte = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(24),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 460,
        };
        spalte.Children.Add(titel);
        spalte.Children.Add(grund);
        spalte.Children.Add(neu);
        spalte.Children.Add(liste);
        // ZIndex 5 places it above its siblings; an alpha of 184 of 255 makes the black about 72 %
        // opaque.
        var feld = new Border
        {
            IsVisible = false,
            ZIndex = 5,
            Background = new SolidColorBrush(Color.FromArgb(184, 0, 0, 0)),
            Child = spalte,
        };
        zeigen = text =>
        {
            // An empty result hides the reason line, leaving only the title and the buttons.
            grund.Text = Wiederanlauf.Grund(text, Sprache.T("Getrennt"));
            grund.IsVisible = grund.Text is { Length: > 0 };
            feld.IsVisible = true;
        };
        return feld;
    }

    Task<string?> FrageSitzungspinAsync()
    {
        // Continuations run asynchronously, so code awaiting the PIN does not run inside the click
        // or close handler.
        var antwort = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The flyout is built on the UI thread, so the method can be called from any thread.
        Dispatcher.UIThread.Post(() =>
        {
            var inhalt = new StackPanel { Spacing = 12, MaxWidth = 310 };
            inhalt.Children.Add(new TextBlock { Text = Textbaustein("T.Pin.Titel"), FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            inhalt.Children.Add(new TextBlock { Text = Textbaustein("T.Pin.Durchsagen"), TextWrapping = TextWrapping.Wrap });
            var pin = new TextBox { MaxLength = 4, FontSize = 30, PlaceholderText = "····" };
            inhalt.Children.Add(pin);
            var ja = new Button { Content = Sprache.T("Verbinden"), MinHeight = 44, IsEnabled = false };
            var abbrechen = new Button { Content = Sprache.T("Abbrechen"), MinHeight = 44 };
            inhalt.Children.Add(ja);
            inhalt.Children.Add(abbrechen);
            var blatt = new Flyout { Content = inhalt };
            pin.TextChanged += (_, _) =>
                ja.IsEnabled = pin.Text is { Length: 4 } eingabe && eingabe.All(char.IsAsciiDigit);
            ja.Click += (_, _) =>
            {
                // The first TrySetResult wins; the Closed event that Hide raises then finds the
                // task already settled.
                antwort.TrySetResult(pin.Text);
                blatt.Hide();
            };
            abbrechen.Click += (_, _) =>
            {
                antwort.TrySetResult(null);
                blatt.Hide();
            };
            blatt.Closed += (_, _) => antwort.TrySetResult(null);
            blatt.ShowAt(_bild);
            pin.Focus();
            // After 60 seconds the prompt resolves to null and closes; if an answer was already
            // given, this has no effect.
            DispatcherTimer.RunOnce(() =>
            {
                antwort.TrySetResult(null);
                blatt.Hide();
            }, TimeSpan.FromSeconds(60));
        });
        return antwort.Task;
    }

    Control UeberallAbmelden()
    {
        var zeile = Fehlerzeile();
        var los = Knopf(Sprache.T("Überall abmelden"));
        // Without a catalog nothing happens; on success the button stays disabled while the local
        // sign-out follows, and only the listed exception types re-enable it with a message.
        los.Click += async (_, _) =>
        {
            Melde(zeile, null);
            var katalog = _katalog;
            if (katalog is null) return;
            los.IsEnabled = false;
            try { await katalog.AbmeldenUeberallAsync(); await MeldeLokalAbAsync(); }
            catch (Exception err) when (err is InvalidOperationException or HttpRequestException or TaskCanceledException)
            {
                Melde(zeile, err.Message);
                los.IsEnabled = true;
            }
        };
        var feld = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0) };
        feld.Children.Add(Hinweis(Sprache.T("Auf allen Geräten abmelden, auch auf diesem? Danach meldest du dich überall neu an.")));
        feld.Children.Add(zeile);
        feld.Children.Add(los);
        return feld;
    }

    Control KontoLoeschen()
    {
        var kennwort = Hinweis(Sprache.T("Kennwort – ohne Kennwort: deine E-Mail-Adresse"));
        var nachweis = Feld("", '•');
        var zeile = Fehlerzeile();
        var los = Knopf(Sprache.T("Endgültig löschen"));
        los.Background = new SolidColorBrush(Color.Parse("#EF4444"));
        los.Foreground = Brushes.White;
        los.Click += async (_, _) =>
        {
            Melde(zeile, null);
            // The trimmed text is used for the empty check and as the second argument; the
            // untrimmed text goes as the first argument.
            string nach = (nachweis.Text ?? "").Trim();
            if (nach.Length == 0) { Melde(zeile, Sprache.T("Bitte das Kennwort eingeben.")); return; }
            var katalog = _katalog;
            if (katalog is null) return;
            los.IsEnabled = false;
            try { await katalog.KontoLoeschenAsync(nachweis.Text, nach); await MeldeLokalAbAsync(); }
            catch (Exception err) when (err is InvalidOperationException or HttpRequestException or TaskCanceledException)
            {
                Melde(zeile, err.Message);
                los.IsEnabled = true;
            }
        };
        var feld = new StackPanel { Spacing = 10, Margin = new Thickness(0, 6, 0, 0) };
        feld.Children.Add(Hinweis(Sprache.T("Löscht dein Konto endgültig: Geräteliste, Schutzengel-Verbindungen, Mitteilungen und Profil. Die Programme auf deinen Geräten bleiben installiert. Das lässt sich nicht rückgängig machen.")));
        feld.Children.Add(kennwort);
        feld.Children.Add(nachweis);
        feld.Children.Add(zeile);
        feld.Children.Add(los);
        return feld;
    }

    void BeobachteWiderruf()
    {
        // The event may be raised off the UI thread, so the check is posted to it.
        Zugangspruefung.Widerrufen += () =>
            Dispatcher.UIThread.Post(async () => await PruefeWiderrufAsync());
    }


    async Task PruefeWiderrufAsync()
    {
        // Skips the check while another is running, when no catalog exists, or while a session is
        // active.
        if (_widerrufInPruefung || _katalog is not { } k || _sitzung is not null) return;
        _widerrufInPruefung = true;
        try
        {
            // A missing token becomes an empty string and is still passed to the check.
            string token = await k.HoleTokenAsync() ?? "";
            // Only an explicit false signs out; true or an undecided result keeps the login.
            if (await Zugangspruefung.GiltAsync(Vermittlung, token) != false) return;
            Protokoll?.Invoke("Zugang widerrufen, Anmeldung nötig");
            _anmeldehinweis = Sprache.T("Du wurdest abgemeldet — das Kennwort wurde geändert oder das Konto überall abgemeldet. Bitte neu anmelden.");
            await MeldeLokalAbAsync();
        }
        catch (Exception err) { Protokoll?.Invoke($"Widerrufsprüfung fehlgeschlagen: {err.Message}"); }
        finally { _widerrufInPruefung = false; }
    }
}
