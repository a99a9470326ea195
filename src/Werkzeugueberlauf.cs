/*
 * Lays out a row of tool buttons plus an overflow button, hiding lower-priority tools when the
 * available width runs short. Measuring sizes each button from its content and picks the visible
 * tools through SichtbareRaenge. It caches widths and height, which arranging then reuses to
 * center the visible buttons left to right, so arranging depends on a prior measure. While
 * attached, text-size changes re-cap label widths and trigger a new measure.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace ElvaVik.Probe.Avalonia;

sealed class Werkzeugueberlauf : Panel
{
    private static double Breite => 44 * Math.Max(1, Barrierefreiheit.Textfaktor);
    private static double Hoehe => 58 * Math.Max(1, Barrierefreiheit.Textfaktor);
    private readonly Dictionary<Control, double> _breiten = [];
    private double _hoehe;
    private readonly Button[] _werkzeuge;

    internal Button Mehr { get; }

    internal IReadOnlyList<Button> Verborgen =>
        _werkzeuge.Where(k => !k.IsVisible).ToArray();

    internal Werkzeugueberlauf(Button[] werkzeuge, Button mehr)
    {
        _werkzeuge = werkzeuge;
        Mehr = mehr;
        VerticalAlignment = VerticalAlignment.Center;
        foreach (var k in werkzeuge) Children.Add(k);
        Children.Add(mehr);
        TextbreiteAnpassen();
        // Subscribing on attach and unsubscribing on detach keeps the static event's handlers
        // paired with this panel's time in the visual tree.
        AttachedToVisualTree += (_, _) =>
            Barrierefreiheit.TextgroesseGeaendert += TextbreiteAnpassen;
        DetachedFromVisualTree += (_, _) =>
            Barrierefreiheit.TextgroesseGeaendert -= TextbreiteAnpassen;
    }

    /// <summary>
    /// Treats every tool and the overflow button as having the uniform scaled width Breite.
    /// </summary>
    internal static int[] SichtbareRaenge(IReadOnlyList<int> raenge, double breite) =>
        SichtbareRaenge(raenge, [.. Enumerable.Repeat(Breite, raenge.Count)],
            breite, Breite);

    internal static int[] SichtbareRaenge(IReadOnlyList<int> raenge,
        IReadOnlyList<double> breiten, double platz, double mehr)
    {
        // When everything fits, all tools show; otherwise the overflow button's width is reserved
        // first. Example: widths 50, 50, 50 with platz 120 and mehr 44 give a sum of 150 > 120, so
        // bleibt is 76 and only one tool fits.
        if (breiten.Sum() <= platz)
            return [.. Enumerable.Range(0, raenge.Count)];
        var bleibt = Math.Max(0, platz - mehr);
        var zeigen = new List<int>();
        // Lower rank comes first, and ties go by index.
        foreach (var i in Enumerable.Range(0, raenge.Count)
            .OrderBy(i => raenge[i]).ThenBy(i => i))
        {
            // A tool too wide is skipped, but later, narrower tools can still take the remaining
            // space.
            if (breiten[i] > bleibt) continue;
            zeigen.Add(i);
            bleibt -= breiten[i];
        }
        return [.. zeigen.OrderBy(i => i)];
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Lower numbers win space first, and unknown names share rank 100.
        int Vorrang(Button j) => j.Name switch
        {
            "SendCadButton" => 0,
            "FileTransferButton" => 1,
            "NeustartButton" => 2,
            "VollbildExtras" => 3,
            "BildschirmKnoepfe" => 4,
            "ChatButton" => 5,
            "DarstellungMenue" => 6,
            "FullscreenButton" => 7,
            _ => 100
        };
        _hoehe = Hoehe;
        foreach (var k in _werkzeuge.Append(Mehr))
        {
            // Content must be a non-null Control, or the cast fails.
            var inhalt = (Control)k.Content!;
            inhalt.Measure(new Size(double.PositiveInfinity,
                double.PositiveInfinity));
            // Content width plus 16, but never narrower than Breite.
            _breiten[k] = Math.Max(Breite,
                inhalt.DesiredSize.Width + 16);
            _hoehe = Math.Max(_hoehe, inhalt.DesiredSize.Height
                + k.Padding.Top + k.Padding.Bottom);
        }
        var zeigen = SichtbareRaenge(
            [.. _werkzeuge.Select(Vorrang)],
            [.. _werkzeuge.Select(k => _breiten[k])],
            availableSize.Width, _breiten[Mehr]).ToHashSet();
        for (var i = 0; i < _werkzeuge.Length; i++)
            _werkzeuge[i].IsVisible = zeigen.Contains(i);
        Mehr.IsVisible = zeigen.Count < _werkzeuge.Length;
        foreach (var kind in Children.Where(k => k.IsVisible))
            kind.Measure(new Size(_breiten[kind], _hoehe));
        return new Size(
            Math.Min(availableSize.Width,
                Children.Where(k => k.IsVisible).Sum(k => _breiten[k])),
            _hoehe);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Centers the row and starts at 0 when it is wider than the space.
        var x = Math.Max(0, (finalSize.Width
            - Children.Where(k => k.IsVisible).Sum(k => _breiten[k])) / 2);
        foreach (var kind in Children.Where(k => k.IsVisible))
        {
            // The last button is clipped to whatever width remains.
            var breite = Math.Min(_breiten[kind], Math.Max(0, finalSize.Width - x));
            kind.Arrange(new Rect(x, 0, breite, _hoehe));
            x += breite;
        }
        return finalSize;
    }

    private void TextbreiteAnpassen()
    {
        foreach (var k in Children.OfType<Button>())
        foreach (var j in (k.Content as Panel)?.Children.OfType<TextBlock>()
            ?? [])
            j.MaxWidth = 112 * Math.Max(1, Barrierefreiheit.Textfaktor);
        // The label cap can change button widths, so the layout is measured again.
        InvalidateMeasure();
    }
}
