/*
 * Part of the App class. It holds small static helpers for style selectors, device-directory rows,
 * saving the sort choice and building tab headers, plus small holder classes whose fields are
 * filled before their methods are attached as event handlers. Bildansicht shares zoom and versatz
 * between its methods. Anwenden turns them into the image's render transform. HalteImBlick and
 * SetzeZeiger map a normalized image point (0..1 on each axis) to frame coordinates with the same
 * fit, letterbox, zoom and pan steps. Relativ goes the other way, but only back to layout
 * coordinates, without undoing zoom or pan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using static ElvaVik.Probe.Kern.Fernsitzung;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : global::Avalonia.Application
{
    private static bool HatMenue(NativeMenuItem p) => p.Menu != null;

    private static Selector ChatFlyout(Selector x) => x.OfType<FlyoutPresenter>().Class("chat");

    /// <summary>
    /// Matches the ContentPresenter inside the template of a disabled Button that has the "leiste"
    /// class.
    /// </summary>
    private static Selector GesperrteLeistentaste(Selector x)
        => x.OfType<Button>().Class("leiste").Class(":disabled").Template().OfType<ContentPresenter>();

    private static DateTime? ZuletztGesehen(string id)
        => Zuletzt.TryGetValue(id, out var wann) ? wann : null;

    private static Task KeineArbeit() => Task.CompletedTask;

    private static void SpeichereSortierung(string wahl)
    {
        // When Vorschau is set nothing is written. Only IO and access errors are caught and
        // reported through Protokoll when it is set; any other exception reaches the caller.
        if (Vorschau) return;
        try { File.WriteAllText(Einstellungsdatei("elvavik-sortierung"), wahl); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Protokoll?.Invoke("Sortierung: " + e.GetType().Name); }
    }

    private static bool IstOnline((DirectoryHost Host, (string? Anzeigename, int Reihe, bool Favorit, string? Gruppe) Eintrag) x)
        => x.Host.IsOnline;

    private static int Reihenfolge((DirectoryHost Host, (string? Anzeigename, int Reihe, bool Favorit, string? Gruppe) Eintrag) x)
        => x.Eintrag.Reihe;

    private static string Anzeigename((DirectoryHost Host, (string? Anzeigename, int Reihe, bool Favorit, string? Gruppe) Eintrag) x)
        => x.Eintrag.Anzeigename ?? x.Host.Name;

    /// <summary>
    /// With a display name, Name shows it and Rechnername keeps the host name; without one, Name is
    /// the host name and Rechnername is empty. For example, Anzeigename "Küche" on host "pc-07"
    /// gives Name "Küche" and Rechnername "pc-07".
    /// </summary>
    private static Geraetezeile Zeile((DirectoryHost Host, (string? Anzeigename, int Reihe, bool Favorit, string? Gruppe) Eintrag) x)
        => Aus(x.Host) with
        {
            Name = x.Eintrag.Anzeigename ?? x.Host.Name,
            Rechnername = x.Eintrag.Anzeigename == null ? "" : x.Host.Name,
            Favorit = x.Eintrag.Favorit,
            Gruppe = x.Eintrag.Gruppe,
            Reihe = x.Eintrag.Reihe,
        };

    private static void AufOberflaeche(Action aktion) => Dispatcher.UIThread.Post(aktion);

    private static bool IstIpWerkzeug(Werkzeug w) => w.Id is "ip-intern" or "ip-extern";

    private static Control Reiterkopf(TabItem item, INameScope namen)
    {
        var kopf = new ReiterFlaeche { item = item };
        var titel = new ContentPresenter
        {
            Name = "PART_HeaderPresenter",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        titel.Bind(ContentPresenter.ContentProperty, kopf.item.GetObservable(HeaderedContentControl.HeaderProperty));
        // Registers the presenter in the given name scope under PART_HeaderPresenter, so lookups
        // by that name return it.
        namen.Register(titel.Name, titel);
        var strich = new Border
        {
            Height = 2,
            Background = new SolidColorBrush(Color.Parse("#22D3EE"), 1),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The 2 px underline shows only while this tab is selected.
        strich.Bind(Visual.IsVisibleProperty, kopf.item.GetObservable(TabItem.IsSelectedProperty));
        kopf.flaeche = new Border { Padding = new Thickness(2, 4), CornerRadius = new CornerRadius(5, 5, 0, 0), Child = titel };
        kopf.item.PropertyChanged += kopf.EigenschaftGeaendert;
        // Colours the header once at creation. EigenschaftGeaendert only reacts to later changes.
        kopf.Auffrischen();
        // Both children share one grid cell. The underline is added last, so it draws over the top
        // edge of the header surface.
        return new Grid { Children = { kopf.flaeche, strich } };
    }

    private static bool HatHostId(DirectoryHost g) => !string.IsNullOrEmpty(g.HostId);

    private static (string HostId, string Name) HostUndName(DirectoryHost g) => (g.HostId, g.Name);

    private static string HostIdAus((string HostId, string Name) g) => g.HostId;

    private static bool IstBestaetigt(Vertrauenskontakt k) => k.Bestaetigt;

    private static TextBlock Zeilentext((string Id, string Text) z)
    {
        // The same text becomes the accessible name, so assistive tools read what is shown.
        var text = F(z.Text);
        var block = new TextBlock { Text = text, Foreground = Skin.Ink, FontSize = 15, TextWrapping = TextWrapping.Wrap };
        block.MaxWidth = Desktop ? 520 : 250;
        AutomationProperties.SetName(block, text);
        return block;
    }

    /// <summary>
    /// Only ASCII '0' to '9' count as digits here; other Unicode digits return true.
    /// </summary>
    private static bool KeineZiffer(char c) => c < '0' || c > '9';

    private static Bitmap LadeLogo()
    {
        // The resource URI is built from the assembly name. The stream is disposed when the method
        // returns, after the Bitmap constructor has run.
        using var strom = AssetLoader.Open(new Uri("avares://" + typeof(App).Assembly.GetName().Name + "/Assets/logo.png"));
        return new Bitmap(strom);
    }

    /// <summary>
    /// One shared holder lets many NummernKlick instances call a delegate that can be assigned
    /// after they are created, because oeffne is read at click time.
    /// </summary>
    private sealed class OeffnenZiel
    {
        public Action<int> oeffne = null!;
    }

    private sealed class NummernKlick
    {
        public int nummer;
        public OeffnenZiel ziel = null!;

        internal void Geklickt(object? sender, RoutedEventArgs e) => ziel.oeffne(nummer);
    }

    /// <summary>
    /// Back-swipe from the left edge. A press within 44 px of the page's left side arms the
    /// gesture, and it fires once when the finger has moved more than 70 px right with a vertical
    /// drift under 60 % of that. For example, a move of (80, 40) fires because 40 &lt; 48, while
    /// (80, 50) does not.
    /// </summary>
    private sealed class Wischzurueck
    {
        public Control seite = null!;
        public Point? start;
        public bool ausgeloest;
        public Action zurueck = null!;

        internal void Gedrueckt(object? sender, PointerPressedEventArgs e)
        {
            var p = e.GetPosition(seite);
            start = p.X <= 44 ? p : null;
            ausgeloest = false;
        }

        internal void Pruefe(Point jetzt, RoutedEventArgs e)
        {
            // ausgeloest keeps one gesture from firing twice; the next press resets it.
            if (start is not { } anfang || ausgeloest) return;
            var weg = jetzt - anfang;
            if (weg.X > 70 && Math.Abs(weg.Y) < weg.X * 0.6)
            {
                ausgeloest = true;
                start = null;
                e.Handled = true;
                zurueck();
            }
        }

        internal void Bewegt(object? sender, PointerEventArgs e) => Pruefe(e.GetPosition(seite), e);

        internal void Losgelassen(object? sender, PointerReleasedEventArgs e)
        {
            // The release point is checked too, so a quick swipe with no move events can still
            // fire before the start is cleared.
            Pruefe(e.GetPosition(seite), e);
            start = null;
        }
    }

    private sealed class Kontobereich
    {
        public Border offen = null!;
        public Control? kennwortTeil;
        public App app = null!;
        public Control? ueberallTeil;
        public Control? loeschenTeil;

        /// <summary>
        /// Clicking the open section's button closes it, and another button swaps it in. Each
        /// section is built once through ??= and reused.
        /// </summary>
        internal void Umschalten(Control teil) => offen.Child = offen.Child == teil ? null : teil;

        internal void KennwortGeklickt(object? sender, RoutedEventArgs e) => Umschalten(kennwortTeil ??= app.Kennwortwechsel());

        internal void UeberallGeklickt(object? sender, RoutedEventArgs e) => Umschalten(ueberallTeil ??= app.UeberallAbmelden());

        internal void LoeschenGeklickt(object? sender, RoutedEventArgs e) => Umschalten(loeschenTeil ??= app.KontoLoeschen());
    }

    private sealed partial class Bildansicht
    {
        public double zoom;
        public App app = null!;
        public Vector versatz;
        public Dictionary<long, Point> finger = null!;
        public bool gezogen;
        public bool tasteUnten;
        public bool zieheMitTaste;
        public IDisposable? halteUhr;
        public Stopwatch zweiFinger = null!;
        public Point? start;
        public (double, Point, double, Vector)? geste;
        public Point letzte;
        public Point startRahmen;
        public Stopwatch tippUhr = null!;
        public Point tippOrt;
        public Stopwatch uhr = null!;

        internal void HalteImBlick((double X, double Y) stelle, (double Breite, double Hoehe) groesse)
        {
            // Does nothing when not zoomed in; 1.001 allows for rounding around 1.
            if (zoom <= 1.001 || Rahmen() is not Control rahmen) return;
            var breite = app._bild.Bounds.Width;
            var hoehe = app._bild.Bounds.Height;
            // Adds the letterbox margin to the normalized point scaled by the fitted image size,
            // giving layout coordinates inside _bild.
            var x = (breite - groesse.Breite) / 2 + stelle.X * groesse.Breite;
            var y = (hoehe - groesse.Hoehe) / 2 + stelle.Y * groesse.Hoehe;
            var sichtX = app._bild.Bounds.X + x * zoom + versatz.X;
            var sichtY = app._bild.Bounds.Y + y * zoom + versatz.Y;
            var rahmenBreite = rahmen.Bounds.Width;
            var rahmenHoehe = rahmen.Bounds.Height;
            var randX = rahmenBreite * 0.25;
            var randY = rahmenHoehe * 0.25;
            double dx = 0, dy = 0;
            // If the point lies outside the inner band, a quarter of the frame in from each side,
            // the pan moves it exactly onto the band's edge. With a 400 px frame, randX is 100, so
            // sichtX 50 gives dx 50.
            if (sichtX < randX) dx = randX - sichtX;
            else if (sichtX > rahmenBreite - randX) dx = rahmenBreite - randX - sichtX;
            if (sichtY < randY) dy = randY - sichtY;
            else if (sichtY > rahmenHoehe - randY) dy = rahmenHoehe - randY - sichtY;
            if (dx == 0 && dy == 0) return;
            // The clamp keeps the zoomed image covering the view. With breite 400 and zoom 2,
            // versatz.X stays within [-400, 0].
            versatz = new Vector(
                Math.Clamp(versatz.X + dx, breite - breite * zoom, 0),
                Math.Clamp(versatz.Y + dy, hoehe - hoehe * zoom, 0));
            Anwenden();
        }

        internal (double Breite, double Hoehe)? Bildgroesse()
        {
            if (app._bitmap == null || app._bild.Bounds.Width <= 0 || app._bild.Bounds.Height <= 0) return null;
            double breite = app._bitmap.PixelSize.Width;
            double hoehe = app._bitmap.PixelSize.Height;
            // Uniform fit scale. A 1920×1080 bitmap in an 800×600 control gives mass ≈ 0.4167, a
            // fitted size of 800×450 and 75 px bars above and below. Returns null without a bitmap
            // or before layout gives a size.
            var mass = Math.Min(app._bild.Bounds.Width / breite, app._bild.Bounds.Height / hoehe);
            return (breite * mass, hoehe * mass);
        }

        /// <summary>
        /// Falls back to the image itself when it has no parent.
        /// </summary>
        internal Visual Rahmen() => (Visual?)app._bild.Parent ?? app._bild;

        internal void Anwenden()
        {
            // An absolute origin of 0,0 makes scale-then-translate apply from the top-left, which
            // matches the sicht formulas (Bounds + x·zoom + versatz) used elsewhere.
            app._bild.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Absolute);
            app._bild.RenderTransform = new MatrixTransform(Matrix.CreateScale(zoom, zoom) * Matrix.CreateTranslation(versatz));
            // Redraws the pointer overlay so it follows every zoom or pan change.
            app.ZeichneZeiger?.Invoke();
        }

        internal void SetzeZeiger()
        {
            // The pointer is hidden unless there is a position, a session, a bitmap and a laid-out
            // image.
            if (app._zeigerstelle is not { } stelle || app._sitzung == null || app._bitmap == null
                || app._bild.Bounds.Width <= 0 || app._bild.Bounds.Height <= 0)
            {
                app.VerbergeZeiger();
                return;
            }
            double breite = app._bitmap.PixelSize.Width;
            double hoehe = app._bitmap.PixelSize.Height;
            var mass = Math.Min(app._bild.Bounds.Width / breite, app._bild.Bounds.Height / hoehe);
            var x = (app._bild.Bounds.Width - breite * mass) / 2 + stelle.Item1 * breite * mass;
            var y = (app._bild.Bounds.Height - hoehe * mass) / 2 + stelle.Item2 * hoehe * mass;
            var sichtX = app._bild.Bounds.X + x * zoom + versatz.X;
            var sichtY = app._bild.Bounds.Y + y * zoom + versatz.Y;
            app.PlatziereZeiger(sichtX, sichtY);
            Canvas.SetLeft(app._ring, sichtX - 17);
            Canvas.SetTop(app._ring, sichtY - 17);
            Canvas.SetLeft(app.Hinweis(), sichtX + 16);
            Canvas.SetTop(app.Hinweis(), sichtY + 20);
        }

        internal void GroesseGeaendert(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only bounds changes trigger a redraw; other property changes are ignored.
            if (e.Property == Visual.BoundsProperty)
                app.ZeichneZeiger?.Invoke();
        }

        internal (double Abstand, Point Mitte) Fingergeste()
        {
            // Needs at least two entries in finger and uses the first two in the dictionary's
            // order. The distance is floored at 1, so it is never zero.
            var punkte = finger.Values.Take(2).ToArray();
            return (Math.Max(1, Point.Distance(punkte[0], punkte[1])),
                new Point((punkte[0].X + punkte[1].X) / 2, (punkte[0].Y + punkte[1].Y) / 2));
        }

        /// <summary>
        /// Works in _bild's layout coordinates, with zoom and pan not undone. Points in the
        /// letterbox bars give values outside 0..1. In the 800×600 example, p.Y 75 maps to 0 and
        /// p.Y 300 maps to 225 / 450 = 0.5.
        /// </summary>
        internal (double X, double Y)? Relativ(Point p)
        {
            if (app._bitmap == null || app._bild.Bounds.Width <= 0 || app._bild.Bounds.Height <= 0) return null;
            double breite = app._bitmap.PixelSize.Width;
            double hoehe = app._bitmap.PixelSize.Height;
            var mass = Math.Min(app._bild.Bounds.Width / breite, app._bild.Bounds.Height / hoehe);
            var randX = (app._bild.Bounds.Width - breite * mass) / 2;
            var randY = (app._bild.Bounds.Height - hoehe * mass) / 2;
            return ((p.X - randX) / (breite * mass), (p.Y - randY) / (hoehe * mass));
        }
    }
}
