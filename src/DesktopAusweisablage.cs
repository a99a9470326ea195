/*
 * Persists one login string in the file anmeldung under the ApplicationData folder elvavik. On
 * Windows the bytes are DPAPI-encrypted for the current user. Elsewhere they are stored as plain
 * UTF-8, limited to the user by file mode 0600 and folder mode 0700. Lies and Schreibe log
 * failures through App.Protokoll instead of throwing, and Schreibe(null) deletes the file.
 */
using System.Security.Cryptography;
using System.Text;

namespace ElvaVik.Probe.Avalonia;

/// <summary>
/// Legt die Anmeldung im Nutzerbereich ab: unter Windows mit DPAPI geschützt, sonst nur für den Nutzer lesbar.
/// </summary>
public sealed class DesktopAusweisablage : IAusweisablage
{
    private readonly string _datei;

    public DesktopAusweisablage()
    {
        // DoNotVerify returns the path even if the folder does not exist yet; CreateDirectory
        // follows.
        string basis = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "elvavik");
        Directory.CreateDirectory(basis);
        // Mode 0700 is set on every construction, also for a folder that already existed.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(basis, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _datei = Path.Combine(basis, "anmeldung");
    }

    public string? Lies()
    {
        try
        {
            if (!File.Exists(_datei)) return null;
            byte[] verschluesselt = File.ReadAllBytes(_datei);
            byte[] bytes = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(verschluesselt, null, DataProtectionScope.CurrentUser)
                : verschluesselt;
            return Encoding.UTF8.GetString(bytes);
        }
        // Eine gestörte Ablage darf keinen neuen Ausweis ausschließen.
        catch (Exception gestoert)
        {
            App.Protokoll?.Invoke("Anmeldung nicht lesbar: " + gestoert.Message);
            return null;
        }
    }

    public void Schreibe(string? inhalt)
    {
        try
        {
            if (inhalt is null)
            {
                // File.Delete does nothing when the file is missing, so clearing twice is
                // harmless.
                File.Delete(_datei);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(inhalt);
            if (OperatingSystem.IsWindows())
            {
                File.WriteAllBytes(_datei, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
                return;
            }
            // UnixCreateMode applies only when the file is newly created; an existing file keeps
            // its old mode, hence the explicit 0600 afterwards.
            using (FileStream datei = new(_datei, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
                datei.Write(bytes);
            File.SetUnixFileMode(_datei, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception gestoert)
        {
            App.Protokoll?.Invoke("Anmeldung nicht gespeichert: " + gestoert.Message);
        }
    }
}
