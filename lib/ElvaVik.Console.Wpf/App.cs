namespace ElvaVik.Console.Wpf;

/// <summary>Der Anschluss dieser Bibliothek an das Protokoll des Programms.</summary>
public static class App
{
    /// <summary>Schreibt eine Zeile ins Protokoll; das Programm setzt es beim Start.</summary>
    public static Action<string>? Protokoll { get; set; }
}
