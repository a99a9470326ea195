/*
 * Builds the family invitation page, loads the family state and device list from a directory
 * catalog, and routes contact and alert actions back to that catalog.
 * `Familienassistent.EinladungZeigen` fills an `EinladungsSeite` with name and email fields, one
 * checkbox per device, and send, preview and cancel buttons, and the page writes edits back into
 * the assistant's fields. The attach and detach handlers start and stop the timer and replace or
 * cancel `ende`, and `Neuladen` checks that token after each await. Small helper classes hold one
 * contact, alert or choice and create their catalog delegates once, on first use.
 * `Mailbestaetigung` keeps the controls and flags of a mail confirmation step and derives which of
 * them are visible and enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QRCoder;
using System.Threading;
using ElvaVik.Codec.OpenH264;
using ElvaVik.DeviceDirectory.Client;
using System.Net.Sockets;
using System.Xml.Linq;

namespace ElvaVik.Probe.Avalonia;

public sealed partial class App : global::Avalonia.Application
{
    private sealed partial class Familienassistent
	{
		public void EinladungZeigen()
		{
			// `besitzer` is set in the initializer because every page handler reaches the
			// assistant through it.
			var page = new EinladungsSeite
			{
				besitzer = this
			};
			ZeigeMeldung("");
			// The selection set is created once, from all device ids, and reused on later visits,
			// so unchecked devices stay unchecked. The page shares the same instance, so page
			// edits change the assistant's set.
			page.auswahl = this.gewaehlt ??= new HashSet<string>(this.geraete.Select(g => g.Id), StringComparer.Ordinal);
			page.inhalt = App.Kartenspalte(F("hinzufuegen"));
			// `Feld` appends a label and a box to `inhalt`, so `inhalt` must exist first, and the
			// order of these calls is the layout order.
			page.name = page.Feld("nameSchutzengel", this.nameEingabe, 80);
			// The handler is attached after `Text` is already set, so the initial value does not
			// trigger a write-back.
			page.name.PropertyChanged += page.NameGeaendert;
				page.adresse = page.Feld("email", this.email, 254);
				page.adresse.PropertyChanged += page.AdresseGeaendert;
				page.inhalt.Children.Add(App.Kartentext(F("geraeteWahl")));
				// `vorschau` must exist before the checkbox handlers can run, because they refresh
				// its content.
				page.vorschau = new();
				foreach (var (id, name) in this.geraete)
				{
					var selected = page.auswahl.Contains(id);
					var item = new CheckBox
					{
						Name = "FamilieGeraet",
						IsChecked = selected,
						MinHeight = 52,
						HorizontalAlignment = HorizontalAlignment.Stretch,
						Content = App.Kartentext(name)
					};
					AutomationProperties.SetName(item, name);
					// Each handler captures its own `id`, and toggling adds it to or removes it
					// from the shared set.
					item.IsCheckedChanged +=  (avaloniaObject, _) =>
 {
		                if (item.IsChecked == true)
		                    page.auswahl.Add(id);
		                else
		                    page.auswahl.Remove(id);
		                this.ZeigeMeldung("");
		                page.VorschauAktualisieren();
		            };
					page.inhalt.Children.Add(item);
				}
				// The same hint key is shown by `Senden` when there are no devices.
				if (this.geraete.Count == 0) page.inhalt.Children.Add(App.Kartentext(F("keingeraet")));
            page.inhalt.Children.Add(Schaltflaeche(F("sendenEinladung"), page.Senden));
            page.inhalt.Children.Add(Schaltflaeche(F("vorschauMail"), page.VorschauUmschalten, false));
            page.inhalt.Children.Add(page.vorschau);
            page.VorschauAktualisieren();
            // Setting `schritt` back to 0 lets timer ticks reload the page and redraw the overview
            // again.
            page.inhalt.Children.Add(Schaltflaeche(F("abbrechen"),  () => { this.schritt = 0; this.Uebersicht(); }, false));
			this.seite.Content = page.inhalt;
            this.NachObenScrollen();
        }

		/// <summary>
		/// Ticks only reload on the overview step, so an open form is left untouched.
		/// </summary>
		public async void TaktTick(object avaloniaObject, EventArgs args)
		{
			if (this.schritt == 0)
				await this.Neuladen();
		}

		/// <summary>
		/// After a detach the token is cancelled and gets replaced. A repeated attach without a
		/// detach returns once data is loaded, so loading runs only once.
		/// </summary>
		public async void Angehaengt(object avaloniaObject, VisualTreeAttachmentEventArgs args)
		{
			// A detach cancelled ende: a new one lets the loads and actions run again.
			if (this.ende.IsCancellationRequested)
				this.ende = new CancellationTokenSource();
			else if (this.geladen)
				return;
			if (!Vorschau)
				this.takt.Start();
			await this.Neuladen();
			// In preview mode, any step value of 1, 2 or 3 opens the invitation form with sample
			// input, and `schritt` is always 1.
			if (Vorschau
				&& int.TryParse(Environment.GetEnvironmentVariable("ELVAVIK_FAMILIENSCHRITT"), out var vorschauSchritt)
				&& vorschauSchritt is 1 or 2 or 3)
			{
				this.schritt = 1;
				this.email = "sam@example.invalid";
				this.nameEingabe = "Sam";
				this.EinladungZeigen();
			}
			// The scroll is posted at ContextIdle so that it runs after layout has measured the
			// content.
			if (Vorschau && Environment.GetEnvironmentVariable("ELVAVIK_FAMILIENUNTEN") == "1")
				Dispatcher.UIThread.Post(() => this.wurzel.GetVisualAncestors().OfType<ScrollViewer>().FirstOrDefault()?.ScrollToEnd(), DispatcherPriority.ContextIdle);
		}

		/// <summary>
		/// Cancelling `ende` makes in-flight loads drop their results and makes later loads return
		/// at once, until the next attach.
		/// </summary>
		public void Abgehaengt(object avaloniaObject, VisualTreeAttachmentEventArgs args)
		{
			this.takt.Stop();
			this.ende.Cancel();
		}

		private async Task Neuladen()
		{
			// Re-entrancy guard: a timer tick during a running load is skipped. Outside preview
			// there is nothing to load without a catalog, and once `ende` is cancelled every later
			// call returns at once, until an attach replaces it.
			if (this.arbeitet || this.ende.IsCancellationRequested
				|| (!Vorschau && this.katalog == null))
				return;
			this.arbeitet = true;
			try
			{
				// The linked source cancels on a detach or after 15 seconds, whichever comes
				// first.
				using var zeit = CancellationTokenSource.CreateLinkedTokenSource(this.ende.Token);
				zeit.CancelAfter(TimeSpan.FromSeconds(15));
				if (Vorschau)
				{
					this.geraete =
					[
						("probe", "Laptop Familie"),
						("probe-2", "PC Wohnzimmer")
					];
					this.stand = new (true, [
						new ("eigen", "probe", "Laptop Familie", "alex@example.invalid", "sam@example.invalid", false, false, "gesendet", null, false, "", "beides"),
						new ("eingang", "gast", "Tablet Familie", "lea@example.invalid", "alex@example.invalid", false, true, "gesendet", null, false, "", "beides"),
						new ("betreut", "gast-2", "Laptop Oma", "oma@example.invalid", "alex@example.invalid", true, true, "gesendet", DateTime.UtcNow.AddDays(-2), false, "", "email")
					], [new ("alarm", "gast", "Tablet Familie", DateTime.UtcNow.AddMinutes(-2), false, false, "gesendet")]);
				}
				else
				{
				this.stand = await this.katalog!.FamilieAsync(zeit.Token);
				var hosts = await this.katalog!.FetchAsync(zeit.Token);
				// Hosts without an id are dropped, and only the first host per id is kept, so two
				// entries with the same HostId give a single checkbox.
				this.geraete = hosts.Where(g => !string.IsNullOrEmpty(g.HostId)).Select(g => (g.HostId!, g.Name)).DistinctBy(g => g.Item1).ToList();
				}
				// A result is discarded if the page was detached during the awaits, or if the
				// app's catalog was replaced in the meantime.
				if (this.ende.IsCancellationRequested || (!Vorschau && this.katalog != this.app._katalog)) return;
				this.standNr++;
				// Marks the family alerts as seen at load time before updating the app's family
				// count.
				this.app._familienAlarmeGesehen = DateTime.UtcNow;
				this.app.SetzeFamilienzahl(this.stand);
				if (!this.stand.MailBereit) this.ZeigeMeldung(F("mailfehlt"));
				this.geladen = true;
				if (this.schritt == 0) this.Uebersicht();
			}
			catch (OperationCanceledException)
			{
				// The linked token also fires on the 15 second timeout. That case shows an error,
				// while a detach stays silent.
				if (!this.ende.IsCancellationRequested)
					this.ZeigeMeldung(F("fehler"));
			}
			catch (Exception ex)
			{
				if (!this.ende.IsCancellationRequested)
					this.ZeigeFehler(ex);
			}
			finally
			{
				// The guard is released even after an exception, so the next tick can load again.
				this.arbeitet = false;
			}
		}
	}
	/// <summary>
	/// Holds the controls of one invitation page and the assistant they report to. The text
	/// handlers copy edits into the assistant so the input survives a rebuild of the page.
	/// </summary>
	private sealed class EinladungsSeite
	{
		public StackPanel inhalt;
		public TextBox name;
		public TextBox adresse;
		public ContentControl vorschau;
		public HashSet<string> auswahl;
		public Familienassistent besitzer;

		/// <summary>
		/// The key supplies the box name, the label, the placeholder and the automation name, and
		/// `max` caps the input length.
		/// </summary>
		public TextBox Feld(string key, string wert, int max)
		{
			this.inhalt.Children.Add(App.Kartentext(F(key)));
			var b = new TextBox
			{
				Name = "Familie_" + key,
				Text = wert,
				MaxLength = max,
				MinHeight = 52,
				FontSize = 17,
				PlaceholderText = F(key)
			};
			AutomationProperties.SetName(b, F(key));
			this.inhalt.Children.Add(b);
			return b;
		}

		public void NameGeaendert(object avaloniaObject, AvaloniaPropertyChangedEventArgs e)
		{
			if (e.Property == TextBox.TextProperty)
			{
				besitzer.nameEingabe = this.name.Text ?? "";
				besitzer.ZeigeMeldung("");
			}
		}

		public void AdresseGeaendert(object avaloniaObject, AvaloniaPropertyChangedEventArgs e)
		{
			if (e.Property == TextBox.TextProperty)
			{
				// The email is trimmed, but the name is kept exactly as typed.
				besitzer.email = adresse.Text?.Trim() ?? "";
				besitzer.ZeigeMeldung("");
			}
		}

		public void VorschauAktualisieren()
		{
			// The content is set only while `mailVorschau` is on, and null hides the preview.
			// Selected device names are joined in device-list order.
			this.vorschau.Content = this.besitzer.mailVorschau ? Einstellungskarte(App.Kartentext(F("einladungMail", besitzer.app._konto,
				string.Join(", ", besitzer.geraete.Where(g => this.auswahl.Contains(g.Id)).Select(g => g.Name)),
				"elvavik://familie"), false)) : null;
		}

		public void Senden()
		{
			// Both fields are read again so that the values sent match the boxes even if no change
			// event has fired.
			this.besitzer.email = this.adresse.Text?.Trim() ?? "";
			this.besitzer.nameEingabe = this.name.Text ?? "";
			if (!Schutzengelliste.IstEmail(this.besitzer.email))
			{
				this.besitzer.ZeigeMeldung(F("emailUngueltig"));
				return;
			}
			// Ids are taken in device order and filtered by the selection, so ids still in the set
			// for devices no longer listed are skipped.
			var ids = besitzer.geraete.Select(g => g.Id).Where(this.auswahl.Contains).ToArray();
			if (ids.Length == 0)
			{
				this.besitzer.ZeigeMeldung(F(this.besitzer.geraete.Count == 0 ? "keingeraet": "geraeteKeins"));
				return;
			}
			// One device with 3 outgoing contacts not ended by the other side blocks the whole
			// invitation, even if other selected devices have room.
			if (ids.Any(id => besitzer.stand.Kontakte.Count(k => !k.Eingehend && !k.VomGegenueberBeendet && k.HostId == id) >= 3))
			{
				this.besitzer.ZeigeMeldung(F("voll"));
				return;
			}
			var mail = this.besitzer.email;
			var person = this.besitzer.nameEingabe;
			// The reply is only assigned once the async call finishes, so a getter over the
			// captured variable is passed instead of the value.
			Familieneinladungsantwort? antwort = null;
			this.besitzer.Ausfuehren(async ct => antwort = await this.besitzer.katalog!.FamilieEinladenAsync(ids, mail, person, Sprache.Kuerzel, ct), true,
				null, (ids, mail, (Func<Familieneinladungsantwort?>)(() => antwort)));
		}

		public void VorschauUmschalten()
		{
			this.besitzer.mailVorschau = !this.besitzer.mailVorschau;
			VorschauAktualisieren();
		}

    }

	/// <summary>
	/// Binds one contact to its actions. Each catalog delegate is created on first use and then
	/// reused.
	/// </summary>
	private sealed class Kontaktaktion
	{
		public Vertrauenskontakt k;
		public Familienassistent assistent;
		public Func<CancellationToken, Task> annehmen;
		public Func<CancellationToken, Task> erneutEinladen;
		public Func<CancellationToken, Task> entfernen;
		public Action entfernenBestaetigt;

		public void Annehmen()
		{
			this.assistent.Ausfuehren(this.annehmen ??= (ct) => this.assistent.katalog!.FamilieAnnehmenAsync(this.k.Id, Sprache.Kuerzel, ct), false);
		}

		public void ErneutEinladen()
		{
			this.assistent.Ausfuehren(this.erneutEinladen ??= (ct) => this.assistent.katalog!.FamilieErneutAsync(this.k.Id, Sprache.Kuerzel, ct), true);
		}

		public void Entfernen()
		{
			// Removal runs only after the confirmation callback.
			this.assistent.Nachfragen(F("entfernenFrage"),  this.entfernenBestaetigt ??= () => this.assistent.Ausfuehren(this.entfernen ??= (ct) => this.assistent.katalog!.FamilieEntfernenAsync(this.k.Id, ct), false));
		}
	}

	private sealed class Familienseitenbezug
	{
		public Action freigeben;
		public DateTime grenze;
		public Familienassistent assistent;

		/// <summary>
		/// Releases first, then refreshes the overview once, four seconds later.
		/// </summary>
		public void FreigebenUndAuffrischen()
		{
			this.freigeben();
			DispatcherTimer.RunOnce(assistent.UebersichtAuffrischen, TimeSpan.FromSeconds(4));
		}

		public bool IstNeu(Familienmeldung a)
		{
			// The bound is inclusive: an alert stamped exactly at `grenze` counts as new.
			return a.ZeitpunktUtc >= this.grenze;
		}
	}

	private sealed class Alarmtrennung
	{
		public Familienmeldung a;
		public Familienseitenbezug bezug;
		public Func<CancellationToken, Task> trennen;
		public Action trennenBestaetigt;

		public void Trennen()
		{
			// The disconnect request is sent only after the user confirms.
			this.bezug.assistent.Nachfragen(F("trennfrage"),  trennenBestaetigt ??= () =>
			{
			this.bezug.assistent.Ausfuehren(trennen ??= (ct) => this.bezug.assistent.katalog!.FamilieTrennenAsync(a.Id, ct), false);
		});
		}
	}

	private sealed class Zustellungswahl
	{
		public ComboBox wahl;
		public Familienseitenbezug bezug;

		public void ZustellungGewaehlt(object avaloniaObject, SelectionChangedEventArgs args)
		{
			// Nothing is saved when no item is selected or while a load is running.
			if (wahl.SelectedIndex < 0 | bezug.assistent.arbeitet)
				return;
			// The selected index is used directly as a position in `Zustellungen`, so the combo
			// items must follow that list's order.
			var wert = Schutzengelliste.Zustellungen[wahl.SelectedIndex].Wert;
			this.bezug.assistent.Ausfuehren(ct => this.bezug.assistent.katalog!.FamilieZustellungAsync(wert, ct), false, "gespeichert");
		}
	}
	private sealed class Geraetekontaktfilter
	{
		public (string Id, string Name) g;
		public Func<Vertrauenskontakt, bool> passt;

		public bool IstEigenerKontakt(Vertrauenskontakt k)
		{
			// Only outgoing contacts hosted on this device match.
			return !k.Eingehend && k.HostId == g.Id;
		}
	}

	private sealed partial class Mailbestaetigung
	{
		public CancellationTokenSource ende;
		public DirectoryCatalog katalog;
		public App app;
		public Button senden;
		public TextBlock codeLabel;
		public TextBox code;
		public Button bestaetigen;
		public bool fertig;
		public TextBlock titel;
		public TextBlock grund;
		public Button neu;
		public TextBlock adresse;
		public bool adresseAnzeigen;
		public bool arbeitet;
		public bool bereit;
		public TextBlock zustand;
		public bool gestartet;
		public Func<CancellationToken, Task> codeAnfordern;

		public bool GiltNoch()
		{
			// Outside preview, a result is still valid only while the assistant uses the same
			// catalog as the app.
			return !this.ende.IsCancellationRequested && (Vorschau || katalog == this.app._katalog);
		}

		public void KnoepfeAngleichen()
		{
			// Once `fertig` is set, the input controls hide. The address stays visible only if
			// `adresseAnzeigen` is set.
			this.senden.IsVisible = this.codeLabel.IsVisible = this.code.IsVisible = this.bestaetigen.IsVisible = !this.fertig;
			this.titel.IsVisible = this.grund.IsVisible = this.neu.IsVisible = !this.fertig;
			this.adresse.IsVisible = this.adresseAnzeigen || !this.fertig;
			// The inputs accept use only when no request is running and `bereit` is set, while
			// `neu` only waits for requests to finish.
			this.code.IsEnabled = this.senden.IsEnabled = this.bestaetigen.IsEnabled = !this.arbeitet && this.bereit;
			this.neu.IsEnabled = !this.arbeitet;
		}
	}
}
