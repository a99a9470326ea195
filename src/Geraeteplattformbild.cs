/*
 * Loads a platform picture for a device row as a bitmap, chosen by the row's platform kind and the
 * current skin's paper colour. Each picture is read from the app's bundled assets once and then
 * kept in a static dictionary.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ElvaVik.DeviceDirectory.Client;
using System;
using System.Collections.Generic;

namespace ElvaVik.Probe.Avalonia;

internal static class Geraeteplattformbild
{
	private static readonly Dictionary<string, Bitmap> Bilder = [];
	internal static Bitmap Fuer(Geraetezeile g)
	{
		// A blue value under 80 gives "dunkel". Otherwise green must exceed red by more than 8 for
		// "tuerkis": for example R=200, G=220, B=210 gives 220 > 208, so "tuerkis". Every other
		// colour gives "hell".
		var farbschema = Skin.Paper.Color.B < 80 ? "dunkel" : Skin.Paper.Color.G > Skin.Paper.Color.R + 8 ? "tuerkis" : "hell";
		var art = Geraeteplattform.Bildart(null, [g.Rechnername, g.Name]) + "-" + farbschema;
		// The cache is keyed by the combined kind and scheme and is never cleared, so each asset
		// file is opened at most once per key.
		if (!Bilder.TryGetValue(art, out var bild))
		{
			var adresse = new Uri($"avares://{typeof(App).Assembly.GetName().Name}/Assets/Geraete/{art}.png");
			using var strom = AssetLoader.Open(adresse);
			Bilder[art] = bild = new Bitmap(strom);
		}
		return bild;
	}
}
