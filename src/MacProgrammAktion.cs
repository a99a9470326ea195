/*
 * Sends one of three application-wide commands (hide, hide others, unhide all) to the shared
 * NSApplication through the Objective-C runtime. Off macOS the call does nothing.
 */
using System.Runtime.InteropServices;

namespace ElvaVik.Probe.Avalonia;

/// <summary>Sendet die Standardbefehle Ausblenden, Andere ausblenden und Alle einblenden unmittelbar an die gemeinsame NSApplication.</summary>
internal static class MacProgrammAktion
{
	private const string ObjC = "/usr/lib/libobjc.A.dylib";
	[DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern nint Klasse(string name);
	[DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern nint Selektor(string name);
	/// <summary>
	/// Both imports bind objc_msgSend with different signatures: one sends a message with no
	/// argument and returns a pointer, the other passes a single sender argument.
	/// </summary>
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Nachricht(nint ziel, nint selektor);
	[DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern void Sende(nint ziel, nint selektor, nint sender);

	internal static void Ausfuehren(string aktion)
	{
		if (!OperatingSystem.IsMacOS()) return;
		// Only these three selectors are accepted, and any other value throws before a message is
		// sent. The sender is passed as 0.
		if (aktion != "hide:" && aktion != "hideOtherApplications:" && aktion != "unhideAllApplications:")
			throw new ArgumentOutOfRangeException(nameof(aktion));
		Sende(Nachricht(Klasse("NSApplication"), Selektor("sharedApplication")), Selektor(aktion), 0);
	}
}
