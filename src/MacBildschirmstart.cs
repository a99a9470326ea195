/*
 * Holds macOS startup until Bereit sees an active, awake main display and a CoreVideo display link
 * that can start. VorPlattformstart runs before Avalonia exists and blocks the calling thread by
 * running a CoreFoundation run loop, with a timer that rechecks readiness. Verschiebe runs once
 * Avalonia is up and polls on a background task through WarteAsync, then calls the start action
 * and shows the main window on the UI thread. Both paths space their checks with Abstand, and both
 * return at once off macOS or when the display is already ready.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace ElvaVik.Probe.Avalonia;

/// <summary>Wartet beim Mac-Start, bis ein aktiver, wacher Bildschirm und CoreVideo bereitstehen, bevor das Hauptfenster erscheint. Das Gerät wird dabei nicht aufgeweckt.</summary>
public static class MacBildschirmstart
{
	private const string Cg = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
	private const string Cv = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
	private const string Cf = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

	[DllImport(Cf)] private static extern nint CFRunLoopGetCurrent();
	[DllImport(Cf)] private static extern void CFRunLoopRun();
	[DllImport(Cf)] private static extern void CFRunLoopStop(nint lauf);
	[DllImport(Cf)] private static extern double CFAbsoluteTimeGetCurrent();
	[DllImport(Cf)]
	private static extern nint CFStringCreateWithCString(nint allocator,
		[MarshalAs(UnmanagedType.LPUTF8Str)] string text, uint kodierung);
	[DllImport(Cf)]
	private static extern nint CFRunLoopTimerCreate(nint allocator, double start, double intervall,
		nuint flags, nint reihenfolge, TimerTakt callback, nint kontext);
	[DllImport(Cf)] private static extern void CFRunLoopAddTimer(nint lauf, nint timer, nint modus);
	[DllImport(Cf)] private static extern void CFRunLoopTimerSetNextFireDate(nint timer, double zeit);
	[DllImport(Cf)] private static extern void CFRunLoopTimerInvalidate(nint timer);
	[DllImport(Cf)] private static extern void CFRelease(nint objekt);

	[DllImport(Cg)] private static extern int CGGetActiveDisplayList(uint maximum, nint displays, out uint anzahl);
	[DllImport(Cg)] private static extern uint CGMainDisplayID();
	[DllImport(Cg)] private static extern int CGDisplayIsAsleep(uint display);

	[DllImport(Cv)] private static extern int CVDisplayLinkCreateWithActiveCGDisplays(out nint link);
	[DllImport(Cv)]
	private static extern int CVDisplayLinkSetOutputCallback(nint link,
		DisplayTakt callback, nint kontext);
	[DllImport(Cv)] private static extern int CVDisplayLinkStart(nint link);
	[DllImport(Cv)] private static extern int CVDisplayLinkStop(nint link);
	[DllImport(Cv)] private static extern void CVDisplayLinkRelease(nint link);

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate int DisplayTakt(nint link, nint jetzt, nint ausgabe, ulong flags,
		ref ulong ausgabeFlags, nint kontext);
	/// <summary>
	/// The delegate is held in a static field so the callback passed to
	/// CVDisplayLinkSetOutputCallback cannot be garbage-collected while native code holds it.
	/// </summary>
	private static readonly DisplayTakt Takt = OhneBild;
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	private delegate void TimerTakt(nint timer, nint kontext);
	internal static void VorPlattformstart(Action<string>? protokoll = null, CancellationToken ct = default)
	{
		if (!OperatingSystem.IsMacOS() || Bereit()) return;
		protokoll?.Invoke("Mac-Start wartet vor Avalonia auf Bildschirm/CoreVideo; kein Aufwecken des Geräts.");
		var lauf = CFRunLoopGetCurrent();
		var modus = CFStringCreateWithCString(0, "kCFRunLoopDefaultMode", 0x08000100);
		var fertig = false; ExceptionDispatchInfo? fehler = null; var versuch = 0;
		// When the display is not ready, the timer is rescheduled instead of finishing. With the
		// first fire one second after creation, the next checks follow 1, 2 and then 5 seconds
		// apart. A cancellation or any other exception is captured here and ends the wait.
		var timerCallback = new TimerTakt((timer, _) =>
		{
			try
			{
				ct.ThrowIfCancellationRequested();
				if (!Bereit())
				{
					CFRunLoopTimerSetNextFireDate(timer, CFAbsoluteTimeGetCurrent() + Abstand(versuch++));
					return;
				}
			}
			catch (Exception ex) { fehler = ExceptionDispatchInfo.Capture(ex); }
			// fertig is set before stopping because CFRunLoopRun can also return for other
			// reasons, and the loop below restarts it until this flag is true.
			fertig = true; CFRunLoopStop(lauf);
		});
		var timer = CFRunLoopTimerCreate(0, CFAbsoluteTimeGetCurrent() + 1, 5, 0, 0, timerCallback, 0);
		// If either CoreFoundation object could not be created, whichever one was created is
		// released before the throw.
		if (modus == 0 || timer == 0)
		{
			if (modus != 0) CFRelease(modus);
			if (timer != 0) CFRelease(timer);
			throw new InvalidOperationException("Mac-Bildschirmstart: Ereignislauf konnte nicht vorbereitet werden.");
		}
		try
		{
			CFRunLoopAddTimer(lauf, timer, modus);
			while (!fertig) CFRunLoopRun();
		}
		finally
		{
			// The timer is invalidated before release so the run loop drops it, and KeepAlive
			// keeps the callback delegate reachable until that point.
			CFRunLoopTimerInvalidate(timer);
			CFRelease(timer);
			CFRelease(modus);
			GC.KeepAlive(timerCallback);
		}
		// A captured exception, including cancellation, is rethrown with its original stack only
		// after all native objects are released.
		fehler?.Throw();
		protokoll?.Invoke("Mac-Bildschirm/CoreVideo bereit; Avalonia startet auf dem Hauptthread.");
	}
	/// <summary>
	/// Attempt 0 waits 1 second, attempt 1 waits 2 seconds, and every later attempt waits 5
	/// seconds.
	/// </summary>
	private static double Abstand(int versuch) => versuch switch { 0 => 1, 1 => 2, _ => 5 };

	/// <summary>
	/// Returns false when no deferral is needed, so the caller starts normally. Returns true when
	/// start and showing the window are left to the background task.
	/// </summary>
	internal static bool Verschiebe(Action start)
	{
		if (!OperatingSystem.IsMacOS() || Bereit()) return false;
		var leben = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
		// With no window shown yet, the lifetime must only end on an explicit Shutdown. Its Exit
		// event cancels the pending wait.
		leben.ShutdownMode = ShutdownMode.OnExplicitShutdown;
		var ende = new CancellationTokenSource();
		EventHandler<ControlledApplicationLifetimeExitEventArgs> beimEnde = (_, _) => ende.Cancel();
		leben.Exit += beimEnde;
		App.Protokoll?.Invoke("Mac-Start wartet auf Bildschirm/CoreVideo; kein Aufwecken des Geräts.");
		_ = Task.Run(async () =>
		{
			try
			{
				await WarteAsync(Bereit, Task.Delay, ende.Token);
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					// Exit may arrive between the wait and this dispatch, so cancellation is
					// checked again before anything is started.
					if (ende.IsCancellationRequested) return;
					start();
					leben.MainWindow?.Show();
				}, DispatcherPriority.Normal, ende.Token);
			}
			catch (OperationCanceledException) when (ende.IsCancellationRequested)
			{
				// Avalonia ist ohne gezeigtes Hauptfenster beendet worden.
			}
			catch (Exception ex)
			{
				App.Protokoll?.Invoke("Mac-Fensterstart fehlgeschlagen: " + ex.GetType().Name);
				// Any other failure is logged by type name only and ends the application with exit
				// code 1.
				await Dispatcher.UIThread.InvokeAsync(() => leben.Shutdown(1));
			}
			finally
			{
				// The handler is removed before disposal so a later Exit cannot cancel a disposed
				// token source.
				leben.Exit -= beimEnde;
				ende.Dispose();
			}
		});
		return true;
	}

	/// <summary>
	/// Readiness is checked before each wait, so an immediately ready state returns with no delay.
	/// If the display is ready on the third check, the method waits 1 second and then 2 seconds.
	/// </summary>
	public static async Task WarteAsync(Func<bool> bereit, Func<TimeSpan, CancellationToken, Task> warte,
		CancellationToken ct)
	{
		for (var versuch = 0; ; versuch++)
		{
			ct.ThrowIfCancellationRequested();
			if (bereit()) return;
			await warte(TimeSpan.FromSeconds(Abstand(versuch)), ct);
		}
	}
	private static bool Bereit()
	{
		// A maximum of 0 with a null buffer only asks for the count of active displays.
		if (CGGetActiveDisplayList(0, 0, out var anzahl) != 0 || anzahl == 0) return false;
		var anzeige = CGMainDisplayID();
		if (anzeige == 0 || CGDisplayIsAsleep(anzeige) != 0) return false;

		nint link = 0; var hoert = false;
		try
		{
			// Readiness requires that a display link can be created, given the no-op callback and
			// started. The link is then stopped and released at once, so it is never left running.
			if (CVDisplayLinkCreateWithActiveCGDisplays(out link) != 0 || link == 0 ||
				CVDisplayLinkSetOutputCallback(link, Takt, 0) != 0)
				return false;
			// hoert records a successful start so the finally block stops only a link that
			// actually started.
			hoert = CVDisplayLinkStart(link) == 0;
			return hoert;
		}
		finally
		{
			if (hoert) CVDisplayLinkStop(link);
			if (link != 0) CVDisplayLinkRelease(link);
		}
	}
	private static int OhneBild(nint link, nint jetzt, nint ausgabe, ulong flags,
		ref ulong ausgabeFlags, nint kontext) => 0;
}
