using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElvaVik.DeviceDirectory.Client;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : Application
{
	public sealed partial record Hostfreigabe
	{
	}

	internal sealed class Hostfreigabefehler : Exception
	{
		public Hostfreigabefehler(string meldung) : base(meldung) { }
	}


	/// <summary>
	/// Ein Eintrag im Ring. <see cref="Kinder"/> liefert eine Unterseite
	/// unter diesem Punkt.
	/// </summary>
	internal sealed record Unterpunkt(
		string Titel,
		string Symbol,
		Action Tun,
		bool Aktiv = true,
		string Beschreibung = null,
		Func<Task<Ringseite>> Kinder = null,
		bool OffenLassen = false
	);

	/// <summary>
	/// Eine Seite des Ringes mit Titel, Punkten und einem Hinweis.
	/// </summary>
	internal sealed record Ringseite(
		string Titel,
		IReadOnlyList<Unterpunkt> Punkte,
		string Hinweis = null
	);

	private sealed record Ringangabe(
		string Titel,
		string Symbol,
		Func<Task<Ringseite>> Kinder = null,
		bool Knapp = false
	);


	/// <summary>
	/// Zählt die Aufklapp-Versuche. Kommt eine Antwort nach, deren Stand
	/// nicht mehr gilt, läuft der Lauf ins Leere statt eine bereits gezeigte
	/// Liste überschreiben zu lassen.
	/// </summary>
	internal sealed class Ringstand
	{
		private int _stand;

		public int Aktuell => _stand;

		/// <summary>
		/// Increments before returning, so each run gets a number no earlier run held.
		/// </summary>
		public int Beginne() => ++_stand;

		/// <summary>
		/// Invalidates every stand already handed out without starting a new run. For example,
		/// after Beginne returned 3, Verwerfe makes it 4, so Gilt(3) is false.
		/// </summary>
		public void Verwerfe() => _stand++;

		public bool Gilt(int stand) => stand == _stand;
	}

	/// <summary>
	/// Die Bestätigung, daß ein Mensch am Werk ist, als Zeile mit Stand.
	/// </summary>
	private sealed class Menschzeile
	{
		private readonly string _vermittlung;
		private readonly Menschpruefer _pruefer = new Menschpruefer();

		public Menschzeile(string vermittlung)
		{
			_vermittlung = vermittlung;

			Haken = new CheckBox
			{
				Content = Sprache.T("Ich bin ein Mensch"),
				Foreground = Skin.Ink,
				FontSize = 15,
				VerticalAlignment = VerticalAlignment.Center,
			};

			Stand = new TextBlock
			{
				Foreground = Skin.Subtle,
				FontSize = 13,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(10, 0, 0, 0),
			};

			// Haken und Stand in einer Zeile.
			Element = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Children = { Haken, Stand },
			};

			Haken.IsCheckedChanged += async (_, _) =>
			{
				// Unchecking only clears the status and starts no check.
				if (!Haken.IsChecked.GetValueOrDefault())
				{
					Stand.Text = string.Empty;
					return;
				}

				Stand.Text = Sprache.T("Wird geprüft …");
				// The box is locked while the check runs, so it cannot be toggled again until
				// VorbereitenAsync finishes.
				Haken.IsEnabled = false;
				try
				{
					await _pruefer.VorbereitenAsync(_vermittlung);
					// Nur melden, wenn das Anhaken inzwischen noch gilt.
					if (Haken.IsChecked.GetValueOrDefault())
						Stand.Text = "✓ " + Sprache.T("Bestätigt");
				}
				catch (Exception ex)
				{
					// A failed check (e.g. offline) unticks the box, which clears the status, and
					// then shows why.
					Haken.IsChecked = false;
					Stand.Text = ex.Message;
				}
				finally
				{
					// Re-enabled in finally, so a failing check does not leave the box locked.
					Haken.IsEnabled = true;
				}
			};
		}

		public CheckBox Haken { get; }

		public TextBlock Stand { get; }

		public Control Element { get; }

		/// <summary>
		/// An indeterminate state (null) counts as not checked.
		/// </summary>
		public bool Angehakt => Haken.IsChecked.GetValueOrDefault();

		/// <summary>Den Schlüssel der Prüfung holen.</summary>
		public Task<string> NimmAsync() => _pruefer.NimmAsync(_vermittlung);

		/// <summary>
		/// If the box was checked, this raises IsCheckedChanged, which clears the status text.
		/// </summary>
		public void Zuruecksetzen() => Haken.IsChecked = false;

		/// <summary>Welche Meldung zur abgelehnten Prüfung gehört.</summary>
		public static string Meldung(MenschpruefungException ex) => ex.Fehlt
			? Sprache.T("Bitte „Ich bin ein Mensch“ anhaken.")
			: Sprache.T("Die Mensch-Prüfung ist abgelaufen. Bitte noch einmal anhaken.");
	}
}
