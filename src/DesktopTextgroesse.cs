using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Reicht die Textgröße des Desktops an die Barrierefreiheit: GNOME's text-scaling-factor unter
/// Linux, "Text vergrößern" unter Windows.
/// </summary>
internal static class DesktopTextgroesse
{
    private static double _faktor = 1;

    public static void Anschliessen()
    {
        Barrierefreiheit.Systemtextfaktor = () => _faktor;
        // Rereads the setting off the UI thread and applies a changed factor at once.
        Barrierefreiheit.SystemAktualisieren = async () =>
        {
            if (await Task.Run(Lies) is double neu && Math.Abs(neu - _faktor) > .001)
            {
                _faktor = neu;
                Barrierefreiheit.Aktualisieren();
            }
        };
    }

    /// <summary>Null when the desktop has no such setting or it cannot be read.</summary>
    private static double? Lies()
    {
        if (OperatingSystem.IsWindows())
            return Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility",
                "TextScaleFactor", null) is int prozent ? prozent / 100.0 : 1;
        if (!OperatingSystem.IsLinux()) return null;
        try
        {
            using var gsettings = Process.Start(new ProcessStartInfo("gsettings",
                ["get", "org.gnome.desktop.interface", "text-scaling-factor"])
                { RedirectStandardOutput = true, RedirectStandardError = true })!;
            var ausgabe = gsettings.StandardOutput.ReadToEnd();
            gsettings.WaitForExit();
            return gsettings.ExitCode == 0 && double.TryParse(ausgabe, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var faktor) ? faktor : null;
        }
        catch (Win32Exception) { return null; }
    }
}
