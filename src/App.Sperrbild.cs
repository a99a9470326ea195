/*
 * Builds the lock screen shown while the app is locked, and keeps a short notice about newer app
 * versions up to date. Sperrbild puts together a gradient background, a pulsing glow-and-lock
 * emblem and an unlock button whose label and icon follow the unlock kind reported by Entsperrart,
 * with a layout that tightens below 720 height. A dispatcher timer drives the pulse and stops
 * itself once _gesperrt is false. AktualisierungPruefenAsync calls the Aktualisierung delegate
 * with retries and stores the result and time in shared fields. It then posts a refresh of the
 * text that Aktualisierungsinfo created, and AktualisierungBeiRueckkehr repeats the check on
 * background activation at most every ten minutes.
 */
using System;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using ElvaVik.Probe.Kern;
using QRCoder;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    /// <summary>Sperrbildschirm: Entsperren (biometrisch oder Code) vor Einstellungen,
    /// Paarung und Zubehör. Die erkannte Entsperrart steuert die Beschriftung.</summary>
    private Control Sperrbild()
    {
        // The accent colour is reused below with its own RGB and varying alpha, so changing it
        // recolours the glow, the core fill, the ring end and the button together.
        var akzent = Color.Parse("#00cdc7");
        var nachtOben = Color.Parse("#0A1A3A");
        var nachtMitte = Color.Parse("#050B16");
        var nachtUnten = Color.Parse("#03201F");

        // The gradient runs diagonally from top-left to bottom-right, with the middle stop pulled
        // slightly past centre to 0.55.
        var hintergrund = new Border
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(nachtOben, 0),
                    new GradientStop(nachtMitte, 0.55),
                    new GradientStop(nachtUnten, 1),
                },
            },
        };

        // The glow fades from alpha 85 at its centre to fully transparent at its edge. It ignores
        // hit testing so it never captures pointer input over the emblem.
        var schein = new Ellipse
        {
            Width = 320,
            Height = 320,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(85, akzent.R, akzent.G, akzent.B), 0),
                    new GradientStop(Color.FromArgb(0, akzent.R, akzent.G, akzent.B), 1),
                },
            },
            IsHitTestVisible = false,
        };

        var ring = new Ellipse
        {
            Width = 148,
            Height = 148,
            Stroke = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#2F6BFF"), 0),
                    new GradientStop(akzent, 1),
                },
            },
            StrokeThickness = 3,
        };

        // The core is 126 wide inside the 148 ring, so an 11-unit band of the ring's gradient
        // stroke stays visible around it.
        var kern = new Ellipse
        {
            Width = 126,
            Height = 126,
            Fill = new SolidColorBrush(Color.FromArgb(38, akzent.R, akzent.G, akzent.B)),
            Stroke = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
            StrokeThickness = 1,
        };

        // The lock outline is drawn in roughly 24-unit coordinates and scaled uniformly into a 54
        // box, so only Width and Height set its size.
        var schloss = new Path
        {
            Data = Geometry.Parse("M8,11 V8 C8,5.5 9.8,3.8 12,3.8 C14.2,3.8 16,5.5 16,8 V11 M6.5,11 H17.5 C18.3,11 19,11.7 19,12.5 V19 C19,19.8 18.3,20.5 17.5,20.5 H6.5 C5.7,20.5 5,19.8 5,19 V12.5 C5,11.7 5.7,11 6.5,11 Z M12,14.5 V17"),
            Stroke = Brushes.White,
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 54,
            Height = 54,
            Stretch = Stretch.Uniform,
        };

        // Each nested panel is centred, so glow, ring, core and lock share one centre point. Later
        // children draw on top of earlier ones.
        var mitte = new Panel
        {
            Width = 320,
            Height = 320,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                schein,
                new Panel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        ring,
                        new Panel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = { kern },
                        },
                        new Panel
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children = { schloss },
                        },
                    },
                },
            },
        };

        var atmenStart = DateTime.UtcNow;
        // Disposing the earlier timer first means rebuilding the lock screen never leaves two
        // timers animating.
        _atmen?.Dispose();
        // Returning false ends the timer, so the pulse stops on its own when the app is no longer
        // locked.
        _atmen = DispatcherTimer.Run(() =>
        {
            if (!_gesperrt) { return false; }
            // w swings between 0 and 1 with a four-second period. At 1 s, sin(π/2) = 1 gives w =
            // 1, so glow and ring are fully opaque. At 3 s, w = 0 gives glow 0.55 and ring 0.75.
            var w = (Math.Sin((DateTime.UtcNow - atmenStart).TotalSeconds * Math.PI / 2) + 1) / 2;
            schein.Opacity = 0.55 + 0.45 * w;
            ring.Opacity = 0.75 + 0.25 * w;
            return true;
        }, TimeSpan.FromMilliseconds(50));

        // The resource URI is built from the assembly's own name, so the logo asset must sit under
        // Assets in that assembly.
        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Assets/logo.png"))),
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Center,
            Stretch = Stretch.Uniform,
        };

        // A missing delegate or an empty answer both leave bioText null, which selects the plain
        // "Entsperren" wording below.
        var sperrart = Entsperrart?.Invoke();
        var bioText = sperrart is { Length: > 0 } ? Sprache.T(sperrart) : null;
        var entsperren = new Button
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#22D3EE"), 0),
                    new GradientStop(akzent, 1),
                },
            },
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20, 15),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            MaxWidth = 380,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new Path
                    {
                        // The choice compares the translated text, so the face outline appears
                        // only when Sprache.T returns exactly "Face ID". Every other unlock kind,
                        // and no kind, gets the second outline.
                        Data = Geometry.Parse(bioText == "Face ID"
                            ? "M4,8 V5.5 C4,4.7 4.7,4 5.5,4 H8 M16,4 H18.5 C19.3,4 20,4.7 20,5.5 V8 M20,16 V18.5 C20,19.3 19.3,20 18.5,20 H16 M8,20 H5.5 C4.7,20 4,19.3 4,18.5 V16 M9,9.5 V10.5 M15,9.5 V10.5 M12,9.5 V13 H11 M9.5,15.5 C10.8,16.6 13.2,16.6 14.5,15.5"
                            : "M12,4 C8.5,4 6,6.7 6,10 V13 M18,13 V10 C18,6.7 15.5,4 12,4 M9,20 C8.4,18.4 9,16 9,13 V10.5 C9,8.8 10.3,7.5 12,7.5 C13.7,7.5 15,8.8 15,10.5 V13 C15,16 14.4,18.2 13.5,20 M12,11 V14.5 C12,16.5 11.6,18.4 11,20"),
                        Stroke = Skin.OnAction,
                        StrokeThickness = 1.8,
                        StrokeLineCap = PenLineCap.Round,
                        StrokeJoin = PenLineJoin.Round,
                        Width = 22,
                        Height = 22,
                        Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = bioText is { Length: > 0 }
                            ? Sprache.T("Mit {0} entsperren", bioText)
                            : Sprache.T("Entsperren"),
                        FontSize = 17,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Skin.OnAction,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        // The async handler awaits EntsperrenAsync, passing true, on every click.
        entsperren.Click += async (_, _) => await EntsperrenAsync(true);
        var oben = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(24, 64, 24, 12), Children = { logo } };
        // The negative top margin pulls the title up into the transparent lower part of the emblem
        // box.
        var titel = new TextBlock { Text = Sprache.T("Gesperrt"), Foreground = Brushes.White, FontSize = 28, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -40, 0, 0) };
        // The content order is emblem, title, hint, account chip, button and error text. The chip
        // appears only for a non-empty _konto; otherwise a 10-high spacer keeps the gap. The error
        // block is stored in _sperrfehler while being added and starts hidden.
        var inhalt = new StackPanel { Spacing = 14, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(28, 0), Children = { mitte, titel, new TextBlock
        {
            Text = bioText is { Length: > 0 }
                ? Sprache.T("Deine Geräte sind geschützt. Entsperre mit {0} oder dem Code dieses Handys.", bioText)
                : Sprache.T("Deine Geräte sind geschützt. Entsperre mit dem Code dieses Handys."),
            Foreground = new SolidColorBrush(Color.Parse("#B8C5D6")),
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
        },
            _konto.Length > 0
                ? new Border { HorizontalAlignment = HorizontalAlignment.Center, CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)), BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)), BorderThickness = new Thickness(1), Padding = new Thickness(14, 6), Margin = new Thickness(0, 4, 0, 10), Child = new TextBlock { Text = _konto, Foreground = Brushes.White, FontSize = 13.5 } }
                : new Border { Height = 10 },
            entsperren,
            (_sperrfehler = new TextBlock
            {
                Name = "Sperrfehler",
                IsVisible = false,
                Foreground = Brushes.White,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                MaxWidth = 340,
            })!,
        } };
        var unten = new TextBlock
        {
            Text = Sprache.T("Verschlüsselte Verbindung · Server in der EU"),
            Foreground = new SolidColorBrush(Color.Parse("#6B7C93")),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 12, 0, 34),
        };
        // Only vertical scrolling is allowed, so on short screens the content scrolls instead of
        // being clipped, while its width still follows the window.
        var sperrInhalt = new ScrollViewer
        {
            Content = inhalt,
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        // The logo and footer rows take their natural height, and the middle row takes all the
        // remaining space.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        Grid.SetRow(oben, 0);
        Grid.SetRow(sperrInhalt, 1);
        Grid.SetRow(unten, 2);
        layout.Children.Add(oben);
        layout.Children.Add(sperrInhalt);
        layout.Children.Add(unten);
        layout.SizeChanged += (_, e) =>
        {
            // For example, a height of 640 counts as tight. The emblem box shrinks to 200, the
            // logo top margin drops to 20, spacing becomes 10 and the title overlap becomes -14.
            var knapp = e.NewSize.Height < 720;
            var kastenmass = knapp ? 200 : 320;
            // The chained assignment gives the box and the glow the same size. Ring, core and lock
            // keep their fixed sizes and stay centred.
            mitte.Width = schein.Width = schein.Height = mitte.Height = kastenmass;
            // Replaces the initial 64 top margin on the first size change.
            oben.Margin = new Thickness(24, knapp ? 20 : 64, 24, knapp ? 4 : 12);
            unten.Margin = new Thickness(0, knapp ? 6 : 12, 0, knapp ? 12 : 34);
            inhalt.Spacing = knapp ? 10 : 14;
            titel.Margin = new Thickness(0, knapp ? -14 : -40, 0, 0);
        };

        // The background is added first, so the layout draws over it.
        return new Panel
        {
            Children = { hintergrund, layout },
        };
    }

    private Control Aktualisierungsinfo()
    {
        // The text block is kept in a field so that later version checks can rewrite it; it is
        // filled right away.
        _aktualisierungsinfo = Werkzeugtext("");
        AktualisiereFassungsinfo();
        return _aktualisierungsinfo;
    }

    /// <summary>Freigegebene Fassungssuche.</summary>
    public static Func<string, Task<Neufassung?>>? Aktualisierung { get; set; }
    /// <summary>Android: Updates werden ausschließlich von Google Play eingespeist.</summary>
    public static bool AktualisierungUeberGooglePlay { get; set; }

    private void AktualisiereFassungsinfo()
    {
        // A check can finish before this text has been created, so the refresh is skipped until it
        // exists.
        if (_aktualisierungsinfo == null) { return; }
        // An offered version wins, then the Google Play case, then the missing-delegate message
        // (different on iOS), and finally the neutral "nothing confirmed" text.
        _aktualisierungsinfo.Text = _neufassung != null
            ? Sprache.T("Neue Fassung {0} ist da.", _neufassung.Fassung)
            : AktualisierungUeberGooglePlay
                ? Sprache.T("Aktualisierungen kommen über Google Play.")
                : Aktualisierung == null
                    ? Sprache.T(OperatingSystem.IsIOS() ? "Aktualisierungen über App Store oder TestFlight prüfen." : "Aktualisierungsstand nicht verfügbar.")
                    : Sprache.T("Noch keine neuere Fassung bestätigt.");
    }

    private async Task AktualisierungPruefenAsync()
    {
        // The delegate is copied once, so the whole retry loop uses the same one even if the
        // property changes meanwhile.
        var pruefe = Aktualisierung;
        if (pruefe == null) { return; }
        // Exchange sets the flag to 1 and returns the old value. A 1 means a check is already
        // running, so this call leaves at once.
        if (Interlocked.Exchange(ref _pruefungLaeuft, 1) == 1) { return; }
        try
        {
            // Five attempts are made, after waits of 0, 10, 30, 120 and 300 seconds, so a run can
            // last up to 460 seconds plus call time.
            foreach (var warten in new[] { 0, 10, 30, 120, 300 })
            {
                if (warten > 0)
                {
                    await Task.Delay(TimeSpan.FromSeconds(warten));
                }
                try
                {
                    var aktuell = await pruefe(Vermittlung);
                    // A null result is stored too, which clears any earlier offer.
                    _neufassung = aktuell;
                    _letztePruefungUtc = DateTime.UtcNow;
                    // The update is posted to the UI thread because the await may resume on
                    // another thread.
                    Dispatcher.UIThread.Post(AktualisiereFassungsinfo);
                    if (aktuell != null)
                    {
                        Protokoll?.Invoke("Neue Fassung angeboten: " + aktuell.Fassung);
                        Dispatcher.UIThread.Post(() =>
                        {
                            // Tab 0 is redrawn only while it is showing and neither a session nor
                            // a pending link exists, so those flows are not interrupted.
                            if (_reiter == 0 && _sitzung == null && _wartenderLink == null)
                            {
                                Zeige(0);
                            }
                        });
                    }
                    // The first successful answer ends the retries, whether or not a version was
                    // offered.
                    return;
                }
                catch (Exception ex)
                {
                    // A failure is only logged; the loop moves on to the next wait, and after the
                    // last attempt the stored fields stay unchanged.
                    Protokoll?.Invoke("Aktualisierung nicht geprüft: " + ex.Message);
                }
            }
        }
        finally
        {
            // The flag is cleared in finally, so a later check can start even after an unexpected
            // exception.
            Interlocked.Exchange(ref _pruefungLaeuft, 0);
        }
    }

    /// <summary>Rückkehr aus dem Hintergrund prüft mit Begrenzung.</summary>
    private void AktualisierungBeiRueckkehr()
    {
        // Platforms without IActivatableLifetime get no return hook.
        if (TryGetFeature(typeof(IActivatableLifetime)) is not IActivatableLifetime life) { return; }
        life.Activated += (_, args) =>
        {
            // _letztePruefungUtc changes only on a successful check. If the last success was 12
            // minutes ago, a return from the background starts a new check; failed runs do not
            // reset this window.
            if (args.Kind == ActivationKind.Background
                && DateTime.UtcNow - _letztePruefungUtc > TimeSpan.FromMinutes(10))
            {
                // The task is deliberately not awaited; the _pruefungLaeuft flag keeps such calls
                // from overlapping.
                _ = AktualisierungPruefenAsync();
            }
        };
    }
}
