/*
 * Adds a global focus ring and a per-control preparation step that scales text by a system factor
 * and fills in missing screen-reader names. Anschliessen installs the styles and a Loaded handler
 * that runs Vorbereiten on every control. Aktualisieren reads and clamps the factor, runs
 * Vorbereiten over the current root's tree and raises TextgroesseGeaendert when the factor moved.
 * A weak table keeps each control's original font size and line height, so repeated passes scale
 * from the originals. Aktionsflaeche is a focusable Border that fires its action on Enter, Space
 * or an automation invoke.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Automation;
using Avalonia.Automation.Provider;

namespace ElvaVik.Probe.Avalonia;

/// <summary>Vollständige Tastatur- und Leserbeschriftung ohne Zusatzpakete.</summary>
internal static class Barrierefreiheit
{
    /// <summary>
    /// Guards Anschliessen so a second call adds no duplicate styles or handlers.
    /// </summary>
    static bool _angeschlossen;
    public static Func<double>? Systemtextfaktor { get; set; }
    public static Func<double, double>? Systemschrift { get; set; }
    public static Func<Task>? SystemAktualisieren { get; set; }
    public static event Action? TextgroesseGeaendert;
    public static double Textfaktor { get; private set; } = 1;
    /// <summary>The name screen readers announce for the control.</summary>
    internal static void SetzeName(Control c, string? name) => AutomationProperties.SetName(c, name);
    /// <summary>
    /// A finite value is clamped to 0.8–3.5, so 5 becomes 3.5 and 0.5 becomes 0.8; NaN or infinity
    /// gives 1.
    /// </summary>
    internal static double GueltigerFaktor(double wert) => double.IsFinite(wert) ? Math.Clamp(wert, 0.8, 3.5) : 1;
    sealed class Ausgang { public double? Schrift; public double? Zeile; }
    /// <summary>
    /// Keys are held weakly, so an entry does not keep its control alive.
    /// </summary>
    static readonly ConditionalWeakTable<Control, Ausgang> Werte = new();

    public static void Anschliessen(Application app)
    {
        if (_angeschlossen) return;
        _angeschlossen = true;
        // The focus ring is a white border around a dark inner border, excluded from hit testing
        // so it never catches pointer input.
        app.Styles.Add(new Style(s => s.OfType<Control>())
        {
            Setters =
            {
                new Setter(Control.FocusAdornerProperty,
                    new FuncTemplate<Control>(() => new Border
                    {
                        BorderBrush = Brushes.White, BorderThickness = new(2), CornerRadius = new(5),
                        IsHitTestVisible = false, Child = new Border { BorderBrush = new SolidColorBrush(Color.Parse("#071A2F")), BorderThickness = new(2), CornerRadius = new(3) }
                    }))
            }
        });
        // Aktionsflaeche with class "rad" gets the same ring, made round by the large corner
        // radius.
        app.Styles.Add(new Style(s => s.OfType<Aktionsflaeche>().Class("rad"))
        {
            Setters =
            {
                new Setter(Control.FocusAdornerProperty,
                    new FuncTemplate<Control>(() => new Border
                    {
                        BorderBrush = Brushes.White, BorderThickness = new(2), CornerRadius = new(100), IsHitTestVisible = false,
                        Child = new Border { BorderBrush = new SolidColorBrush(Color.Parse("#071A2F")), BorderThickness = new(2), CornerRadius = new(100) }
                    }))
            }
        });
        // Controls loaded later also pass through Vorbereiten and pick up the current factor.
        Control.LoadedEvent.AddClassHandler<Control>((c, _) => Vorbereiten(c));
    }

    /// <summary>Wendet den Systemtextfaktor auf alle Steuerelemente unterhalb der Wurzel an.</summary>
    public static void Aktualisieren(Control? wurzel = null)
    {
        // Off the UI thread, the call reposts itself there and returns, because the control tree
        // may only be touched on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => Aktualisieren(wurzel)); return; }
        double grund = Systemtextfaktor?.Invoke() ?? 1;
        // In preview mode an invariant-culture number from the environment overrides the system
        // factor; an unparsable value leaves it unchanged.
        if (App.Vorschau && double.TryParse(Environment.GetEnvironmentVariable("ELVAVIK_APP_TEXTFAKTOR"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var vorschau)) grund = vorschau;
        double alt = Textfaktor;
        Textfaktor = GueltigerFaktor(grund);
        // Without a given root, the desktop main window or the single view is used; if neither
        // exists, only the factor and the event are updated.
        if (wurzel is null && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lebenszeit) wurzel = lebenszeit.MainWindow;
        if (wurzel is null && Application.Current?.ApplicationLifetime is ISingleViewApplicationLifetime mobil) wurzel = mobil.MainView;
        // Prepend includes the root itself in the pass.
        if (wurzel is not null) foreach (var c in wurzel.GetVisualDescendants().OfType<Control>().Prepend(wurzel)) Vorbereiten(c);
        // Differences of 0.001 or less raise no event.
        if (Math.Abs(alt - Textfaktor) > .001) TextgroesseGeaendert?.Invoke();
    }

    internal static void Vorbereiten(Control c)
    {
        if (c is TextBox eingabe)
        {
            eingabe.PlaceholderForeground = Skin.Subtle;
            eingabe.Resources["TextControlPlaceholderOpacity"] = 1d;
        }
        if (c is TemplatedControl rahmen && c is TextBox or ComboBox) rahmen.BorderBrush = Skin.ControlBorder;
        if (c.TemplatedParent is null)
        {
            var alt = Werte.GetOrCreateValue(c);
            // The original is captured only the first time a local font size is found, so two
            // passes at 1.5 give 1.5 times the original, not 2.25.
            if (!alt.Schrift.HasValue && c.IsSet(TextElement.FontSizeProperty)) alt.Schrift = c.GetValue(TextElement.FontSizeProperty);
            if (alt.Schrift is double ursprung)
            {
                // Outside preview, a Systemschrift mapping gives a per-size factor: an original of
                // 14 mapped to 21 yields 1.5, so the size becomes 21.
                double faktor = App.Vorschau || Systemschrift is null ? Textfaktor : GueltigerFaktor(Systemschrift(ursprung) / ursprung);
                c.SetCurrentValue(TextElement.FontSizeProperty, ursprung * faktor);
            }
            if (c is TextBlock text && double.IsFinite(text.LineHeight))
            {
                // An unset LineHeight is NaN and is skipped by the check above.
                alt.Zeile ??= text.LineHeight;
                text.LineHeight = alt.Zeile.Value * Textfaktor;
            }
            // When enlarging, a fixed height becomes the minimum height and the height turns
            // automatic, so the control can grow with its text.
            if ((c is Button or TextBox or ComboBox) && Textfaktor > 1 && double.IsFinite(c.Height))
            { c.MinHeight = Math.Max(c.MinHeight, c.Height); c.Height = double.NaN; }
        }
        // A name that is already set is never replaced.
        if (!string.IsNullOrWhiteSpace(AutomationProperties.GetName(c))) return;
        // Eine sichtbare Caption ist bereits der richtige, übersetzte Name. Wrapper, die zusätzlich ein
        // ToolTip tragen, dürfen diesen Vorrang nicht überschreiben.
        if (c is ContentControl { Content: string }) return;
        // TextBox uses its placeholder, Button and ComboBoxItem the text of their content; if that
        // is blank, a string tooltip is used.
        string? name = c switch { TextBox t => t.PlaceholderText, ContentControl t when c is Button or ComboBoxItem => Inhalt(t.Content), _ => null };
        name = string.IsNullOrWhiteSpace(name) ? ToolTip.GetTip(c) as string : name;
        if (!string.IsNullOrWhiteSpace(name)) AutomationProperties.SetName(c, name);
    }

    /// <summary>
    /// Other controls join the non-blank texts of their logical TextBlock descendants with spaces,
    /// giving an empty string when none exist.
    /// </summary>
    internal static string? Inhalt(object? inhalt) => inhalt switch
    {
        string x => x,
        TextBlock x => x.Text,
        Control x => string.Join(" ", x.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).Where(t => !string.IsNullOrWhiteSpace(t))),
        _ => null
    };
}

/// <summary>Schlanker, natives AutomationPeer, damit VoiceOver und TalkBack die große freie Fläche benennen.</summary>
internal sealed class Aktionsflaeche : Border
{
    public Action? Ausfuehren { get; set; }
    public Aktionsflaeche() => Focusable = true;
    /// <summary>
    /// The action fires only while the control is effectively enabled and visible.
    /// </summary>
    public void Ausloesen() { if (IsEffectivelyEnabled && IsEffectivelyVisible) Ausfuehren?.Invoke(); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled by the base class do not trigger the action.
        if (!e.Handled && e.Key is Key.Enter or Key.Space) { e.Handled = true; Ausloesen(); }
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);
    sealed class Peer : ControlAutomationPeer, IInvokeProvider
    {
        readonly Aktionsflaeche _flaeche;
        public Peer(Aktionsflaeche c) : base(c) => _flaeche = c;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetClassNameCore() => "Aktionsflaeche";
        /// <summary>
        /// The action is posted to the UI thread and runs after the invoke call returns.
        /// </summary>
        public void Invoke() => Dispatcher.UIThread.Post(_flaeche.Ausloesen);
    }
}
