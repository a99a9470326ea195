/*
 * Maps symbol names to path data on a 24-unit grid, and Zeichne turns a name into a drawn control.
 * Every name except "Mehr" is passed straight to Symbol.Zeichne at the requested size. "Mehr" is
 * drawn at 24 and then scaled inside a Viewbox. Names are looked up with the dictionary indexer,
 * so an unknown name throws KeyNotFoundException instead of giving an empty control.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Eigene Zeichen für die Leiste, als Wegdaten auf einem Raster von 24. Gezeichnet werden sie von
/// <see cref="Symbol"/>.
/// </summary>
internal static class DesktopSymbole
{
    /// <summary>
    /// Keys are matched exactly and case-sensitively by the default string comparer. Several
    /// entries repeat the same path data under two names, such as "Person" and "Sym.Person" or
    /// "Gruppe" and "Sym.Gruppe", so editing one leaves the other unchanged. The field is readonly,
    /// but the dictionary itself can still be changed by any code with internal access before
    /// Zeichne reads it. All entries use absolute commands except "Mehr", whose arcs are relative
    /// to the absolute move that starts each circle.
    /// </summary>
    internal static readonly Dictionary<string, string> Pfade = new()
    {
        ["Person"] = "M12,11.5 A3.75,3.75 0 1 1 12,4 A3.75,3.75 0 1 1 12,11.5 Z " +
            "M4.5,20.5 C4.5,16.4 7.9,14 12,14 C16.1,14 19.5,16.4 19.5,20.5",

        ["Zahnrad"] = "M9.87,5.12 L10.01,2.2 A10,10 0 0 1 13.99,2.2 L14.13,5.12 A7.2,7.2 0 0 1 15.36,5.63 " +
            "L17.53,3.67 A10,10 0 0 1 20.33,6.47 L18.37,8.64 A7.2,7.2 0 0 1 18.88,9.87 L21.8,10.01 " +
            "A10,10 0 0 1 21.8,13.99 L18.88,14.13 A7.2,7.2 0 0 1 18.37,15.36 L20.33,17.53 " +
            "A10,10 0 0 1 17.53,20.33 L15.36,18.37 A7.2,7.2 0 0 1 14.13,18.88 L13.99,21.8 " +
            "A10,10 0 0 1 10.01,21.8 L9.87,18.88 A7.2,7.2 0 0 1 8.64,18.37 L6.47,20.33 " +
            "A10,10 0 0 1 3.67,17.53 L5.63,15.36 A7.2,7.2 0 0 1 5.12,14.13 L2.2,13.99 " +
            "A10,10 0 0 1 2.2,10.01 L5.12,9.87 A7.2,7.2 0 0 1 5.63,8.64 L3.67,6.47 " +
            "A10,10 0 0 1 6.47,3.67 L8.64,5.63 A7.2,7.2 0 0 1 9.87,5.12 Z " +
            "M15,12 A3,3 0 1 1 9,12 A3,3 0 1 1 15,12 Z",

        ["Palette"] = "M12,2.75 A9.25,9.25 0 1 0 12,21.25 C13.4,21.25 14,20.4 14,19.4 " +
            "C14,17.9 13,17.3 13,15.9 C13,14.5 14,13.9 15.4,13.9 H17.9 " +
            "A3.35,3.35 0 0 0 21.25,10.55 C21.25,6.2 17.1,2.75 12,2.75 Z " +
            "M7.4,10.2 H7.7 M10.4,7 H10.7 M15,7.6 H15.3",

        ["Schloss"] = "M5.5,10.5 H18.5 V21 H5.5 Z M8.25,10.5 V7.25 A3.75,3.75 0 0 1 15.75,7.25 V10.5",

        ["Bildschirm"] = "M3,5 H21 V16.5 H3 Z M9,20 H15 M12,16.5 V20",

        ["Ordner"] = "M3,6.5 H9.75 L11.75,8.75 H21 V19 H3 Z",

        ["Schutzengel"] = "M7,3.25 A5,1.6 0 1 0 17,3.25 A5,1.6 0 1 0 7,3.25 Z " +
            "M12,7 L19,9.5 V13.75 C19,17.9 16,20.7 12,21.75 " +
            "C8,20.7 5,17.9 5,13.75 V9.5 Z " +
            "M9,14.25 L11.25,16.5 L15.25,12.25",

        ["Hinweis"] = "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 Z " +
            "M12,11 V16.5 M12,7.5 H12.3",

        ["Mond"] = "M20.5,14.6 A9,9 0 1 1 9.4,3.5 A7,7 0 0 0 20.5,14.6 Z",

        ["Tropfen"] = "M12,2.6 C12,2.6 5.2,10.1 5.2,14.6 A6.8,6.8 0 0 0 18.8,14.6 " +
            "C18.8,10.1 12,2.6 12,2.6 Z",

        ["Sonne"] = "M12,7.2 A4.8,4.8 0 1 1 12,16.8 A4.8,4.8 0 1 1 12,7.2 Z " +
            "M12,2 V4.3 M12,19.7 V22 M2,12 H4.3 M19.7,12 H22 " +
            "M4.9,4.9 L6.6,6.6 M17.4,17.4 L19.1,19.1 " +
            "M19.1,4.9 L17.4,6.6 M6.6,17.4 L4.9,19.1",

        ["Hilfe"] = "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 Z " +
            "M9.3,9.6 A2.75,2.75 0 1 1 12,12.9 V14.4 " +
            "M12,17.3 H12.3",

        ["Schliessen"] = "M6,6 L18,18 M18,6 L6,18",

        ["Stift"] = "M15.5,4.5 L19.5,8.5 L8.5,19.5 H4.5 V15.5 Z M13,7 L17,11",

        ["Papierkorb"] = "M4,6.5 H20 M9.5,6.5 V4 H14.5 V6.5 M6,6.5 L7,20.5 H17 L18,6.5 " +
            "M10,10.5 V16.5 M14,10.5 V16.5",

        ["Chat"] = "M4,5 H20 V16 H12.5 L8.5,20 V16 H4 Z",

        ["Geraeteuebersicht"] = "M12,15 H2 V4 H18 V7.5 M7,19 H11 M9,15 V19 " +
            "M14,9 H21 V20 H14 Z M17,17.5 H18",

        ["Plus"] = "M12,4.5 V19.5 M4.5,12 H19.5",

        // Zwei Köpfe – eine Gruppe mehrerer Geräte.
        ["Gruppe"] = "M9.5,11 A3.25,3.25 0 1 1 9.5,4.5 A3.25,3.25 0 1 1 9.5,11 Z " +
            "M3,20.5 C3,16.9 5.9,14.5 9.5,14.5 C13.1,14.5 16,16.9 16,20.5 " +
            "M16.2,5.3 A3.25,3.25 0 0 1 16.2,10.7 " +
            "M17.8,14.9 C20,15.7 21,17.8 21,20.5",

        ["Aktualisieren"] = "M20.5,12 A8.5,8.5 0 1 1 17.9,5.9 M20.5,3 V9.5 H14",

        ["Anpassen"] = "M9.5,3.5 V9.5 H3.5 M14.5,3.5 V9.5 H20.5 " +
            "M9.5,20.5 V14.5 H3.5 M14.5,20.5 V14.5 H20.5",

        ["Vollbild"] = "M3.5,9.5 V3.5 H9.5 M14.5,3.5 H20.5 V9.5 " +
            "M20.5,14.5 V20.5 H14.5 M9.5,20.5 H3.5 V14.5",

        ["Foto"] = "M3,8 H7.5 L9.5,5 H14.5 L16.5,8 H21 V19.5 H3 Z " +
            "M14.9,13.75 A2.9,2.9 0 1 1 9.1,13.75 A2.9,2.9 0 1 1 14.9,13.75 Z",

        // Drei Punkte, jeder als eigener Kreis.
        ["Mehr"] = "M3.5,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z " +
            "M10.2,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z " +
            "M16.9,12 a1.8,1.8 0 1 0 3.6,0 a1.8,1.8 0 1 0 -3.6,0 Z",

        ["Protokoll"] = "M8.5,4 H15.5 V7 H8.5 Z M8.5,5.5 H5.5 V21 H18.5 V5.5 H15.5 " +
            "M8.5,12 H15.5 M8.5,16 H13",

        ["Verbinden"] = "M4,12 H18 M13,6.5 L18.5,12 L13,17.5",

        ["Verlauf"] = "M12,3.5 A8.5,8.5 0 1 1 11.99,3.5 Z M12,7.5 V12 L15,14",

        // Die Sterne der gemerkten Geräte.
        ["Stern"] = "M12,3 L14.8,8.7 L21,9.6 L16.5,14 L17.6,20.2 L12,17.3 L6.4,20.2 " +
            "L7.5,14 L3,9.6 L9.2,8.7 Z",

        ["Sym.Gruppe"] = "M9.5,11 A3.25,3.25 0 1 1 9.5,4.5 A3.25,3.25 0 1 1 9.5,11 Z " +
            "M3,20.5 C3,16.9 5.9,14.5 9.5,14.5 C13.1,14.5 16,16.9 16,20.5 " +
            "M16.2,5.3 A3.25,3.25 0 0 1 16.2,10.7 " +
            "M17.8,14.9 C20,15.7 21,17.8 21,20.5",

        ["Sym.Haus"] = "M3,11.5 L12,4 L21,11.5 M5.5,10 L5.5,20 L18.5,20 L18.5,10 M10,20 L10,14.5 L14,14.5 L14,20",

        ["Sym.Familie"] = "M8,8 A2.75,2.75 0 1 1 8,2.5 A2.75,2.75 0 1 1 8,8 Z " +
            "M2.5,20.5 C2.5,15.5 5,13 8,13 C11,13 13.5,15.5 13.5,20.5 " +
            "M17,12.5 A2.1,2.1 0 1 1 17,8.3 A2.1,2.1 0 1 1 17,12.5 Z " +
            "M13.8,20.5 C13.8,17.3 15.2,15.5 17,15.5 C18.8,15.5 20.5,17.3 20.5,20.5",

        ["Sym.Herz"] = "M12,20.5 L4.2,12.8 C2.3,10.9 2.3,7.8 4.2,5.9 C6.1,4 9.1,4 11,5.9 L12,6.9 L13,5.9 " +
            "C14.9,4 17.9,4 19.8,5.9 C21.7,7.8 21.7,10.9 19.8,12.8 Z",

        ["Sym.Aktentasche"] = "M3.5,8.5 L20.5,8.5 L20.5,19.5 L3.5,19.5 Z M9,8.5 L9,5.5 L15,5.5 L15,8.5 M3.5,13 L20.5,13",

        ["Sym.Fabrik"] = "M3,20.5 L3,10.5 L8.5,13.5 L8.5,10.5 L14,13.5 L14,10.5 L19.5,13.5 L19.5,20.5 Z " +
            "M16.5,10.5 L16.5,4 L19.5,4 L19.5,12",

        ["Sym.Laden"] = "M4,9.5 L20,9.5 L18.5,20 L5.5,20 Z M8.5,9.5 L8.5,7.5 A3.5,3.5 0 0 1 15.5,7.5 L15.5,9.5",

        ["Sym.Schule"] = "M2.5,9.5 L12,5 L21.5,9.5 L12,14 Z M6.5,11.7 L6.5,16.5 " +
            "C6.5,18 9,19.5 12,19.5 C15,19.5 17.5,18 17.5,16.5 L17.5,11.7 M21.5,9.5 L21.5,15",

        ["Sym.Flagge"] = "M5.5,21 L5.5,3.5 M5.5,4.5 L18.5,4.5 L15.5,8.5 L18.5,12.5 L5.5,12.5",

        ["Sym.Werkzeuge"] = "M15.2,3.6 A5.25,5.25 0 0 0 9.4,11.9 L3.5,17.8 V20.5 H6.2 L12.1,14.6 " +
            "A5.25,5.25 0 0 0 20.4,8.8 L17,12.2 L11.8,7 Z",

        ["Sym.Person"] = "M12,11.5 A3.75,3.75 0 1 1 12,4 A3.75,3.75 0 1 1 12,11.5 Z " +
            "M4.5,20.5 C4.5,16.4 7.9,14 12,14 C16.1,14 19.5,16.4 19.5,20.5",

        ["Sym.Stern"] = "M12,3 L14.65,8.7 L20.75,9.5 L16.3,13.9 L17.4,20.1 L12,17.2 L6.6,20.1 " +
            "L7.7,13.9 L3.25,9.5 L9.35,8.7 Z",

        // Bildschirm auf Schreibtisch.
        ["Sym.Laptop"] = "M5,5 H19 V15.5 H5 Z M2.5,18.5 H21.5",

        // Ein Globus.
        ["Sym.Netzwerk"] = "M21,12 A9,9 0 1 1 3,12 A9,9 0 1 1 21,12 Z M3,12 H21 " +
            "M12,3 C14.5,5.7 15.75,8.7 15.75,12 C15.75,15.3 14.5,18.3 12,21 " +
            "M12,3 C9.5,5.7 8.25,8.7 8.25,12 C8.25,15.3 9.5,18.3 12,21",
    };

    /// <summary>Zeichnet das Symbol <paramref name="name"/> in der Farbe <paramref name="farbe"/>.</summary>
    internal static Control Zeichne(string name, IBrush farbe, double groesse = 20)
    {
        // Der Dreipunkt wird auf 24 gezeichnet und in eine Viewbox der gewünschten Größe gesetzt.
        if (name == "Mehr")
        {
            // The cast requires Symbol.Zeichne to return a Path here, or it throws
            // InvalidCastException. The size passed is 24, the grid the path data is written for,
            // instead of groesse. The last argument 1.7 matches the general case below.
            var punkte = (Path)Symbol.Zeichne(Pfade[name], farbe, 24, 1.7);
            // Stretch.None keeps the path at its own geometry instead of stretching it, so the
            // only scaling comes from the Viewbox around it.
            punkte.Stretch = Stretch.None;
            // The Viewbox takes the requested size and, with its default uniform stretch, scales
            // the 24-unit drawing to fit. With the default groesse of 20, the drawing shrinks by
            // 20/24, about 0.83.
            return new Viewbox
            {
                Width = groesse, Height = groesse,
                Child = punkte, VerticalAlignment = VerticalAlignment.Center,
            };
        }
        // All other symbols go directly to Symbol.Zeichne with groesse as the size, so how they
        // scale depends on that method and not on a Viewbox.
        return Symbol.Zeichne(Pfade[name], farbe, groesse, 1.7);
    }
}
