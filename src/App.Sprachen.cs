using System.Runtime.CompilerServices;
using Avalonia;
using ElvaVik.Console.Wpf;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
    // --- Sprachen ---

    /// <summary>Die Desktop-Texte je Sprachkürzel, einmal gelesen (siehe DesktopText).</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> DesktopWortbuecher = new();

    /// <summary>Die Sprachen in der Reihenfolge der Namen in <see cref="Sprachnamen"/>; Wienerisch benennt Sprachmanager.</summary>
    private static readonly string[] Sprachcodes = ["de", "en", "es", "fr", "it", "nl", "pl", "sv", "uk"];

    /// <summary>Die Namen der Sprachen aus <see cref="Sprachcodes"/>, je Oberflächensprache.</summary>
    private static readonly Dictionary<string, string[]> Sprachnamen = new()
    {
        ["de"] = ["Deutsch", "Englisch", "Spanisch", "Französisch", "Italienisch", "Niederländisch", "Polnisch", "Schwedisch", "Ukrainisch"],
        ["en"] = ["German", "English", "Spanish", "French", "Italian", "Dutch", "Polish", "Swedish", "Ukrainian"],
        ["es"] = ["Alemán", "Inglés", "Español", "Francés", "Italiano", "Neerlandés", "Polaco", "Sueco", "Ucraniano"],
        ["fr"] = ["Allemand", "Anglais", "Espagnol", "Français", "Italien", "Néerlandais", "Polonais", "Suédois", "Ukrainien"],
        ["it"] = ["Tedesco", "Inglese", "Spagnolo", "Francese", "Italiano", "Olandese", "Polacco", "Svedese", "Ucraino"],
        ["nl"] = ["Duits", "Engels", "Spaans", "Frans", "Italiaans", "Nederlands", "Pools", "Zweeds", "Oekraïens"],
        ["pl"] = ["Niemiecki", "Angielski", "Hiszpański", "Francuski", "Włoski", "Niderlandzki", "Polski", "Szwedzki", "Ukraiński"],
        ["sv"] = ["Tyska", "Engelska", "Spanska", "Franska", "Italienska", "Nederländska", "Polska", "Svenska", "Ukrainska"],
        ["uk"] = ["Німецька", "Англійська", "Іспанська", "Французька", "Італійська", "Нідерландська", "Польська", "Шведська", "Українська"],
        ["wien"] = ["Deitsch", "Englisch", "Spanisch", "Französisch", "Italienisch", "Holländisch", "Polnisch", "Schwedisch", "Ukrainisch"],
    };

    /// <summary>Ein Desktop-Text nach Schlüssel, wie <see cref="DesktopText"/>.</summary>
    private static string Textbaustein(string key) => DesktopText(key);

    /// <summary>Sprachmanager folgt der Sprachwahl des Programms, sobald es geladen ist.</summary>
    [ModuleInitializer]
    internal static void SprachmanagerVerbinden() => Sprachmanager.Sprachwahl = () => Sprache.Kuerzel;
}
