using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Die Zeichen der Oberfläche als Pfaddaten: gezeichnete Linien mit runden
/// Enden und Ecken, ohne Bilddateien.
/// </summary>
public static class Symbol
{
    /// <summary>
    /// Coordinates lie on a 24-unit grid. Zeichne scales the bounds of each path to its size, so
    /// the grid only fixes proportions. Zeichne sets no fill, so open segments such as the stand
    /// here show as plain lines.
    /// </summary>
    public const string Bildschirm = "M3,4.5 H21 V16 H3 Z M8.5,20 H15.5 M12,16 V20";
    public const string Laptop = "M5,5.5 H19 V15 H5 Z M2.5,18.5 H21.5";
    /// <summary>
    /// The arc ends 0.01 short of its start because an arc whose end equals its start draws
    /// nothing. Z closes the gap, giving a full circle of radius 6.5.
    /// </summary>
    public const string Suche = "M10.5,4 A6.5,6.5 0 1 1 10.49,4 Z M15.5,15.5 L20.5,20.5";
    public const string Uhr = "M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15,14";
    public const string Qr = "M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H16.5 V16.5 H14 Z M17.5,17.5 H20 V20 H17.5 Z M14,19.5 H15.5 M19.5,14 V15.5";
    public const string Verbinden = "M4,12 H18 M13,6.5 L18.5,12 L13,17.5";
    /// <summary>
    /// Each dot is two half arcs of radius 1.8, centred at x 5.3, 12 and 18.7, so the dots are 6.7
    /// units apart.
    /// </summary>
    public const string Mehr = "M3.5,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z M10.2,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z M16.9,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z";
    /// <summary>Mehrere Geräte nebeneinander.</summary>
    public const string Geraete = "M2.5,5 H15 V13 H2.5 Z M6,17 H11.5 M8.7,13 V17 M17.5,8 H21.5 V18.5 H17.5 Z";

    /// <summary>Ein Pfeil nach rechts.</summary>
    public const string Pfeil = "M9,5.5 L15.5,12 L9,18.5";

    /// <summary>Eine Tastatur.</summary>
    public const string Tastatur = "M2.5,6.5 H21.5 V17.5 H2.5 Z M6,10 H6.5 M9.5,10 H10 M13,10 H13.5 M16.5,10 H17 M7.5,14 H16.5";

    /// <summary>Eine Taste mit Pfeil, für Tastenkürzel.</summary>
    public const string Kuerzel = "M3.5,6.5 H20.5 V17.5 H3.5 Z M7.5,12 H15.5 M12.5,9 L15.5,12 L12.5,15";

    /// <summary>Ein Schild mit Haken.</summary>
    public const string Schild = "M12,3 L19,6 V11 C19,15.5 16,19 12,21 C8,19 5,15.5 5,11 V6 Z M9.5,12 L11.3,13.8 L14.8,10.2";

    /// <summary>Zwei Bildschirme, versetzt hintereinander.</summary>
    public const string Bildschirme = "M2.5,4.5 H14 V12.5 H2.5 Z M10,9.5 H21.5 V17.5 H10 Z M13.5,20.5 H18";

    /// <summary>Eine Datei mit Pfeil nach oben.</summary>
    public const string Datei = "M6,3 H14 L19,8 V21 H6 Z M14,3 V8 H19 M9.5,14.5 L12,12 L14.5,14.5 M12,12 V18";

    /// <summary>Eine Ablage mit Klemmbrett.</summary>
    public const string Ablage = "M8.5,4 H15.5 V7 H8.5 Z M8.5,5.5 H5.5 V21 H18.5 V5.5 H15.5 M8.5,12 H15.5 M8.5,16 H13";

    /// <summary>Ein Werkzeugkasten.</summary>
    public const string Werkzeugkasten = "M3,9.5 H21 V19.5 H3 Z M8.5,9.5 V6 H15.5 V9.5 M3,13.5 H21 M10.5,12.5 V15 H13.5 V12.5";

    /// <summary>Vier Kacheln, eine davon rund.</summary>
    public const string Werkzeugrad = "M5.6,4 H8.4 A1.6,1.6 0 0 1 10,5.6 V8.4 A1.6,1.6 0 0 1 8.4,10 H5.6 A1.6,1.6 0 0 1 4,8.4 V5.6 A1.6,1.6 0 0 1 5.6,4 Z M14,7 A3,3 0 1 0 20,7 A3,3 0 1 0 14,7 Z M5.6,14 H8.4 A1.6,1.6 0 0 1 10,15.6 V18.4 A1.6,1.6 0 0 1 8.4,20 H5.6 A1.6,1.6 0 0 1 4,18.4 V15.6 A1.6,1.6 0 0 1 5.6,14 Z M15.6,14 H18.4 A1.6,1.6 0 0 1 20,15.6 V18.4 A1.6,1.6 0 0 1 18.4,20 H15.6 A1.6,1.6 0 0 1 14,18.4 V15.6 A1.6,1.6 0 0 1 15.6,14 Z";

    /// <summary>Der Ein‑/Ausschalter.</summary>
    public const string EinAus = "M12,3.5 V11.5 M7.2,6.6 A7.2,7.2 0 1 0 16.8,6.6";

    /// <summary>Ein Schlüssel für Sperre und Zugang.</summary>
    public const string Schluessel = "M14.7,6.3 A4.5,4.5 0 0 1 20.3,11.9 L17.6,9.2 L15,9.2 L14.8,6.4 Z M14.7,6.3 A4.5,4.5 0 0 0 14.6,12.3 L4.6,19.4 A1.4,1.4 0 0 0 4.6,19.4 M14.6,12.3 A4.5,4.5 0 0 0 20.3,11.9 M14.6,12.3 L5.3,20.4 L3.6,18.7 L12.7,9.4";

    /// <summary>Ein Touchfeld mit zwei Tasten.</summary>
    public const string Touchfeld = "M4,4.5 H20 V19.5 H4 Z M4,15 H20 M12,15 V19.5";

    /// <summary>Ein Stern.</summary>
    public const string Stern = "M12,3.5 L14.6,8.8 L20.4,9.6 L16.2,13.7 L17.2,19.5 L12,16.8 L6.8,19.5 L7.8,13.7 L3.6,9.6 L9.4,8.8 Z";

    /// <summary>Zeichnet die Pfaddaten als quadratisches Zeichen in der gegebenen Farbe.</summary>
    public static Control Zeichne(string daten, IBrush farbe, double groesse = 22, double strich = 1.7)
        => new global::Avalonia.Controls.Shapes.Path
        {
            // The string is parsed on every call and each call returns a new Path. Malformed path
            // data throws here, when the icon is drawn, not when the constant is defined.
            Data = Geometry.Parse(daten),
            Stroke = farbe,
            StrokeThickness = strich,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = groesse,
            Height = groesse,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        };
}
