/*
 * Adds to App a nested class Spuerbar with six integer constants from 0 to 5 and a private
 * three-value enum Haltezustand.
 */
using Avalonia;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    internal static class Spuerbar
    {
        public const int Leicht = 0;
        public const int Deutlich = 1;
        public const int Stark = 2;
        public const int Bestaetigung = 3;
        public const int Fehler = 4;
        public const int Hinweis = 5;
    }

    private enum Haltezustand { Aus, Einmal, Fest }
}
