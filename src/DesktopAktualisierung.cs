/*
 * Looks for a newer desktop build outside Windows and installs it to suit the package kind.
 * PruefeAsync picks dmg, deb, rpm or tgz. It then asks Desktopangebot for an offer against the
 * running assembly version and returns a callback that downloads the build and calls
 * InstalliereAsync. To replace a bundle or package, a detached shell script waits for this process
 * id to vanish and restarts the app, while Beende shuts the app down.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

/// <summary>Prüft auf eine neuere Fassung und installiert sie passend zur Paketart.</summary>
internal static class DesktopAktualisierung
{
    /// <summary>
    /// Download folder under local application data, passed to LadeAsync.
    /// </summary>
    private static readonly string Ablage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "elvavik", "aktualisierung");
    /// <summary>
    /// Arguments: $1 disk image, $2 app bundle, $3 process id. It waits at most 400 × 0.3 s = 120 s
    /// for that process to exit. On any failure, the trap waits within the same limit for the process
    /// to end and then reopens the old bundle. The old copy stays in the temporary folder next to
    /// the bundle.
    /// </summary>
    internal const string MacTausch = """
set -eu
dmg=$1; app=$2; pid=$3; i=0; basis=
aufraeumen() {
  status=$?
  [ -z "$basis" ] || /usr/bin/hdiutil detach "$basis/mount" -quiet 2>/dev/null || true
  while [ "$status" -ne 0 ] && [ "$i" -le 400 ] && kill -0 "$pid" 2>/dev/null; do i=$((i+1)); sleep 0.3; done
  if [ "$status" -ne 0 ] && ! kill -0 "$pid" 2>/dev/null && [ -d "$app" ]; then
    /usr/bin/open "$app" || true
  fi
}
trap aufraeumen EXIT
basis=$(mktemp -d "${app}.update.XXXXXX")
mkdir "$basis/mount"
/usr/bin/hdiutil attach -nobrowse -readonly -mountpoint "$basis/mount" "$dmg" -quiet
set -- "$basis/mount/"*.app
[ "$#" -eq 1 ] && [ -d "$1" ] || exit 1
/usr/bin/ditto "$1" "$basis/neu.app"
while kill -0 "$pid" 2>/dev/null; do
  i=$((i+1)); [ "$i" -le 400 ] || exit 1; sleep 0.3
done
mv "$app" "$basis/alt.app"
if mv "$basis/neu.app" "$app"; then
  /usr/bin/open "$app"
else
  mv "$basis/alt.app" "$app"
  /usr/bin/open "$app"
  exit 1
fi
# Sicherung bleibt bis zur bestätigten Abnahme erhalten; keine fremden .alt-Ordner löschen.
""";
    public static async Task<App.Neufassung?> PruefeAsync(string vermittlung)
    {
        if (OperatingSystem.IsWindows()) return null;
        // Order matters: macOS is dmg; on Linux the dpkg list file means deb, a zero exit of rpm
        // -q means rpm, and otherwise, also when rpm is missing, the kind is tgz.
        string art = OperatingSystem.IsMacOS() ? "dmg"
            : File.Exists("/var/lib/dpkg/info/elvavik-support.list") ? "deb"
            : await AusfuehrenAsync("/usr/bin/rpm", ["-q", "elvavik-support"]) ? "rpm" : "tgz";
        // With kind deb on Linux the name is "support-linux-" + Architektur("deb") + "-deb".
        string datei = $"support-{(OperatingSystem.IsMacOS() ? "mac" : "linux")}-{Desktopangebot.Architektur(art)}-{art}";
        Version laufend = typeof(DesktopAktualisierung).Assembly.GetName().Version ?? new Version(0, 0, 0);
        Desktopangebot.Angebot? angebot = await Desktopangebot.HoleAsync(vermittlung, datei, laufend);
        return angebot is null ? null : new App.Neufassung(
            angebot.Fassung.ToString(3),
            null,
            async fortschritt =>
            {
                // Only InvalidOperationException is re-thrown with a translated message; other
                // failures from download or install propagate unchanged.
                try
                {
                    string pfad = await Desktopangebot.LadeAsync(angebot, Ablage, fortschritt);
                    await InstalliereAsync(art, pfad);
                }
                catch (InvalidOperationException ex)
                {
                    // Diese Meldung steht direkt im Aktualisierungsfeld. Sie muss deshalb
                    // in der aktuellen Oberflächensprache erscheinen.
                    throw new InvalidOperationException(Sprache.T(ex.Message), ex);
                }
            });
    }

    private static async Task InstalliereAsync(string art, string pfad)
    {
        int pid = Environment.ProcessId;
        switch (art)
        {
            case "dmg":
            {
                // When run from Name.app/Contents/MacOS/, two levels up give Name.app, the folder
                // the script replaces; otherwise the path does not end in .app.
                string basis = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
                if (!basis.EndsWith(".app", StringComparison.Ordinal))
                {
                    // Not running from a bundle: the disk image is only opened for a manual
                    // install, and the app keeps running.
                    await AusfuehrenAsync("/usr/bin/open", [pfad]);
                    return;
                }
                Hintergrund(MacTausch, pfad, basis, pid.ToString(CultureInfo.InvariantCulture));
                Beende();
                return;
            }
            case "deb":
            case "rpm":
                // pkexec runs apt-get or rpm as root for up to 12 minutes; a refused prompt, a
                // failed install or the timeout gives false.
                if (!await AusfuehrenAsync("/usr/bin/pkexec", Paketargumente(art, pfad), TimeSpan.FromMinutes(12)))
                    throw new InvalidOperationException("Installation abgebrochen oder nicht erlaubt.");
                // Polls at most 400 × 0.3 s = 120 s for the app to exit, then execs the installed
                // program in place of the shell.
                Hintergrund("i=0; while kill -0 \"$1\" 2>/dev/null; do i=$((i+1)); [ \"$i\" -le 400 ] || exit 1; sleep 0.3; done; exec /usr/bin/elvavik-support", pid.ToString(CultureInfo.InvariantCulture));
                Beende();
                return;
            default:
                // tgz is not installed automatically; the folder holding the download is opened
                // instead.
                await AusfuehrenAsync("/usr/bin/xdg-open", [Path.GetDirectoryName(pfad)!]);
                return;
        }
    }

    private static void Beende()
    {
        // Shutdown is queued on the UI thread; without a classic desktop lifetime nothing happens
        // and the app keeps running.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime leben)
            Dispatcher.UIThread.Post(() => leben.Shutdown(0));
    }

    /// <summary>
    /// The -- ends option parsing, so a download path beginning with a dash is still read as a
    /// file; any other kind throws.
    /// </summary>
    internal static string[] Paketargumente(string art, string pfad) => art switch
    {
        // DPkg::Lock::Timeout ist für apt ein Konfigurationsschlüssel.
        "deb" => ["/usr/bin/apt-get", "-o", "DPkg::Lock::Timeout=60", "install", "-y", "--", pfad],
        "rpm" => ["/usr/bin/rpm", "-U", "--", pfad],
        _ => throw new ArgumentOutOfRangeException(nameof(art)),
    };

    private static void Hintergrund(string skript, params string[] argumente)
    {
        ProcessStartInfo start = new("/bin/sh") { UseShellExecute = false };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(skript);
        // elvavik-update becomes $0 of the script, so the remaining arguments arrive as $1, $2,
        // $3, as MacTausch expects.
        start.ArgumentList.Add("elvavik-update");
        foreach (string argument in argumente) start.ArgumentList.Add(argument);
        // The child is not awaited; only the handle is released and the script is left running on
        // its own.
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// True only when the program starts and exits with code 0 within frist, 15 s by default; a
    /// missing program, an IO error or the timeout yield false, and other exceptions propagate.
    /// </summary>
    private static async Task<bool> AusfuehrenAsync(string programm, string[] argumente, TimeSpan? frist = null)
    {
        Process? process = null;
        try
        {
            ProcessStartInfo start = new(programm) { UseShellExecute = false };
            foreach (string argument in argumente) start.ArgumentList.Add(argument);
            process = Process.Start(start);
            if (process is null) return false;
            using CancellationTokenSource ende = new(frist ?? TimeSpan.FromSeconds(15));
            await process.WaitForExitAsync(ende.Token);
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or OperationCanceledException)
        {
            // On timeout the still-running process and its children are killed; if it exited in
            // between, Kill's InvalidOperationException is ignored.
            if (process is not null && !process.HasExited)
            {
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            }
            return false;
        }
        finally
        {
            process?.Dispose();
        }
    }
}
