/*
 * Maps raw Android and iOS check results to a Sperrbereitschaft value and gives the matching hint
 * text.
 */
namespace ElvaVik.Probe.Avalonia;

/// <summary>Einzige Wahrheit für die Bereitschaft der systemeigenen Displaysperre auf mobilen Geräten.</summary>
public static class Geraetesperrregeln
{
    /// <summary>
    /// Status 11 or 12 counts as having no screen lock only when the device is known to be
    /// unsecured; status 11 with null gives NichtVerfuegbar.
    /// </summary>
    public static Sperrbereitschaft Android(int status, bool? geraetGesichert)
        => status == 0 ? Sperrbereitschaft.BiometrieOderCode
        : status is 11 or 12 && geraetGesichert == false ? Sperrbereitschaft.OhneDisplaysperre
        : geraetGesichert == true ? Sperrbereitschaft.NurCode : Sperrbereitschaft.NichtVerfuegbar;

    public static Sperrbereitschaft Ios(bool moeglich, long? code, string? domaene)
        => moeglich ? Sperrbereitschaft.BiometrieOderCode
        : code is -5 && domaene == "com.apple.LocalAuthentication"
            ? Sperrbereitschaft.OhneDisplaysperre : Sperrbereitschaft.NichtVerfuegbar;

    /// <summary>
    /// BiometrieOderCode and NurCode return an empty hint.
    /// </summary>
    public static string Hinweis(Sperrbereitschaft status) => status switch
    {
        Sperrbereitschaft.OhneDisplaysperre => "App-Sperre wirkt erst mit eingerichteter Displaysperre.",
        Sperrbereitschaft.NichtVerfuegbar => "Displaysperre kann gerade nicht geprüft werden. Bitte erneut versuchen.",
        _ => ""
    };
}
