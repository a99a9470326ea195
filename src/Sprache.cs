/*
 * Holds string-to-string lookup tables as readonly static fields, so each reference is fixed once
 * the class is initialized.
 */
using System.Collections.Generic;

namespace ElvaVik.Probe.Avalonia
{
    public static partial class Sprache
    {
        /// <summary>
        /// The reference is readonly, but a Dictionary stays mutable, so its entries can still
        /// change.
        /// </summary>
        internal static readonly Dictionary<string, string> Englisch;
        internal static readonly Dictionary<string, string> Spanisch;
        internal static readonly Dictionary<string, string> Franzoesisch;
        internal static readonly Dictionary<string, string> Italienisch;
        internal static readonly Dictionary<string, string> Niederlaendisch;
        internal static readonly Dictionary<string, string> Polnisch;
        internal static readonly Dictionary<string, string> Schwedisch;
        internal static readonly Dictionary<string, string> Ukrainisch;
        /// <summary>
        /// Typed as IReadOnlyDictionary, so code using this field cannot add or change entries
        /// through it.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, string> Wienerisch;
    }
}
