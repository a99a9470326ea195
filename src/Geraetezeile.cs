using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Eine Zeile der Geräteliste: Name, Rechnername, Kennung, Fassung, Zustand,
/// Qualität und Merkmale eines Geräts, dazu Host‑Kennung, Gruppe, Hinweis und
/// die Position in der Reihenfolge.
/// </summary>
public sealed record Geraetezeile(string Name, string Rechnername, string Kennung, string Fassung,
    string Zustand, bool Online, bool Laptop, string Qualitaet, bool QualitaetAuffaellig, bool Favorit,
    string HostId = "", string Gruppe = "", string Info = "",
    int Reihe = int.MaxValue);
