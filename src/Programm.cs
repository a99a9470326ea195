/*
 * Entry point that sets up the support log and the startup diagnosis, then configures the App's
 * static hooks and runs Avalonia with a classic desktop lifetime. For a real desktop run, it first
 * opens the single-instance guard, then registers the window-ready callback that creates
 * background handling and notifications, sets up autostart, and assigns the update, decoder,
 * account-storage and Google sign-in hooks. On macOS it adds the Mac menu to the window callback
 * and waits for a usable display before Avalonia starts. After the lifetime returns, it disposes
 * whatever objects were created.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ElvaVik.Codec.Abstractions;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;
using ElvaVik.Probe.Kern.GoogleHandy;
using System;

namespace ElvaVik.Probe.Avalonia;

public static class Programm
{
	[STAThread]
	public static void Main(string[] args)
	{
		var protokolldatei = Path.Combine(Environment.GetFolderPath(
			Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "elvavik", "support.log");
		// With ELVAVIK_VORSCHAU set to "1", log lines are discarded and no desktop log file path
		// is recorded.
		var headlessvorschau = Environment.GetEnvironmentVariable("ELVAVIK_VORSCHAU") == "1";
		App.Vorschau = headlessvorschau;
		var protokoll = headlessvorschau ? new Action<string>(_ => { }) : DesktopStartdiagnose.Dateischreiber(protokolldatei);
		using var diagnose = new DesktopStartdiagnose(protokoll);
		try
		{
			App.Protokoll = protokoll;
			ElvaVik.Console.Wpf.App.Protokoll = protokoll;
			if (!headlessvorschau) App.DesktopProtokolldatei = protokolldatei;
			Starte(args, diagnose);
		}
		catch (Exception ex)
		{
			// A startup failure is recorded in the diagnosis and then rethrown unchanged.
			diagnose.Fehler("Main", ex);
			throw;
		}
	}

	private static void Starte(string[] args, DesktopStartdiagnose diagnose)
	{
		diagnose.Phase("Text und Startparameter");
		DesktopTextgroesse.Anschliessen();
		// Outside preview this is always true; a preview opts into desktop behaviour only with
		// ELVAVIK_DESKTOPVORSCHAU set to "1".
		App.Desktop = !App.Vorschau || Environment.GetEnvironmentVariable("ELVAVIK_DESKTOPVORSCHAU") == "1";
		var familienlink = args.Any(Familienlink.IstGueltig);
		var schutzengel = args.Contains("--schutzengel");
		// A family link or --schutzengel overrides --hintergrund, so "--hintergrund --schutzengel"
		// still starts visibly.
		var verborgen = args.Contains("--hintergrund") && !familienlink && !schutzengel;
		if (familienlink) App.FamilienlinkAnfordern();
		DesktopEinzelinstanz? einzelinstanz = null;
		DesktopHintergrund? hintergrund = null;
		DesktopMeldungen? meldungen = null;
		if (App.Desktop && App.Vorschau)
			App.DesktopStart = new DesktopStartEinstellungen("", "", false,
				["RenreLio"], true);
		if (App.Desktop && !App.Vorschau)
		{
			var bereich = Path.Combine(Environment.GetFolderPath(
				Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "elvavik");
			diagnose.Phase("Einzelinstanz");
			// The wish handed over is null for a hidden start; otherwise it is the family link,
			// "schutzengel" or "zeigen". A null result ends Starte before Avalonia starts.
			einzelinstanz = DesktopEinzelinstanz.Oeffne(bereich,
				verborgen ? null : familienlink ? "elvavik://familie" : schutzengel ? "schutzengel" : "zeigen");
			if (einzelinstanz is null) return;
			// Background handling and notifications are created only after the main window exists,
			// which is why the finally block below disposes them with null checks.
			App.FensterBereit = fenster =>
			{
				diagnose.Phase("Hauptfenster bereit");
				var lebenszeit = (IClassicDesktopStyleApplicationLifetime)global::Avalonia.Application.Current!.ApplicationLifetime!;
				hintergrund = new DesktopHintergrund(fenster, lebenszeit, App.DesktopStart, () => ((App)global::Avalonia.Application.Current).DesktopAlarmOeffnen(), verborgen,
					global::Avalonia.Application.Current.TryGetFeature(typeof(IActivatableLifetime)) as IActivatableLifetime);
				meldungen = new DesktopMeldungen(() => hintergrund.Zeigen(true));
				App.DesktopBeenden = hintergrund.Beenden;
				meldungen.Vorbereiten();
				App.Systemmeldung = meldungen.Zeige;
				// Wishes from later starts are posted to the UI thread. Only "schutzengel" asks
				// Zeigen to pass true.
				einzelinstanz.Beobachte(aktion => Dispatcher.UIThread.Post(aktion),
					wunsch =>
					{
						if (Familienlink.IstGueltig(wunsch)) App.FamilienlinkAnfordern();
						hintergrund.Zeigen(wunsch == "schutzengel");
					});
				if (schutzengel) hintergrund.Zeigen(true);
			};

			var mac = OperatingSystem.IsMacOS();
			var haus = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
			var konfiguration = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
			if (string.IsNullOrWhiteSpace(konfiguration) || !Path.IsPathFullyQualified(konfiguration))
				konfiguration = Path.Combine(haus, ".config");
			var autostart = mac ? Path.Combine(haus, "Library", "LaunchAgents")
				: Path.Combine(konfiguration, "autostart");
			var programm = Environment.ProcessPath ??
				throw new InvalidOperationException("Programmpfad fehlt.");
			// When running under the dotnet host, the assembly path is added so the autostart
			// entry launches this app and not bare dotnet.
			string[] start = Path.GetFileNameWithoutExtension(programm)
				.Equals("dotnet", StringComparison.OrdinalIgnoreCase)
				? [programm, typeof(Programm).Assembly.Location]
				: [programm];
			diagnose.Phase("Autostart und Aktualisierung");
			var startverhalten = new DesktopStartEinstellungen(bereich, autostart, mac, start, !mac && !OperatingSystem.IsLinux());
			App.DesktopStart = startverhalten;
			// On macOS, a start from /Volumes/ or an AppTranslocation path skips autostart
			// matching. IO and access errors during matching are logged instead of stopping
			// startup.
			if ((mac && (programm.StartsWith("/Volumes/", StringComparison.Ordinal)
				|| programm.Contains("/AppTranslocation/", StringComparison.Ordinal))))
				App.Protokoll?.Invoke("Autostart: Start aus vorübergehendem Pfad, nicht abgeglichen");
			else
				try { startverhalten.Abgleichen(); }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{ App.Protokoll?.Invoke("Autostart: " + ex.GetType().Name); }
			App.LiveDekoder = bild => new DesktopDekoder(bild);

			App.Aktualisierung = DesktopAktualisierung.PruefeAsync;
			diagnose.Phase("Kontoablage");
			App.Ausweisablage = new DesktopAusweisablage();
			// The relay must report Google support and a provider name before sign-in starts.
			// Sign-in itself is limited to five minutes.
			App.GoogleDesktop = async (vermittlung, abbruch) =>
			{
				var (unterstuetzt, anbietername) = await GoogleSignIn.ProbeAsync(vermittlung, abbruch);
				if (!unterstuetzt || string.IsNullOrWhiteSpace(anbietername))
					throw new InvalidOperationException("Google-Anmeldung ist auf der Vermittlung nicht eingerichtet.");
				var ergebnis = await GoogleSignIn.SignInAsync(vermittlung, anbietername!,
					TimeSpan.FromMinutes(5), false, abbruch);
				return new Ergebnis(ergebnis.Token, ergebnis.Username, ergebnis.DisplayName);
			};
		}
		if (OperatingSystem.IsMacOS())
			App.DesktopStartVerschieben = MacBildschirmstart.Verschiebe;
		// The existing window callback, which may be null in preview, runs first, and the Mac menu
		// is attached after it.
		if (OperatingSystem.IsMacOS())
		{
			var bereit = App.FensterBereit;
			App.FensterBereit = fenster =>
			{
				bereit?.Invoke(fenster);
				((App)global::Avalonia.Application.Current!).MacMenueAnschliessen(fenster);
			};
		}
		try
		{
			diagnose.Phase("Mac-Bildschirm vor Plattformstart");
			// Blocks here before Avalonia is configured; it returns immediately off macOS or when
			// the display is ready.
			MacBildschirmstart.VorPlattformstart(App.Protokoll);
			diagnose.Phase("Avalonia-Nativstart");
			AppBuilder.Configure<App>(() => new App { Name = "elvavik" })
				.UsePlatformDetect()
				.WithInterFont()
				.AfterSetup(builder => ((App)builder.Instance!).MacSystemmenueMerken())
				.StartWithClassicDesktopLifetime(args);
		}
		finally
		{
			// Runs after the desktop lifetime returns or throws. Any object that was never created
			// is skipped.
			einzelinstanz?.Dispose();
			meldungen?.Dispose();
			hintergrund?.Dispose();
		}
	}
}
