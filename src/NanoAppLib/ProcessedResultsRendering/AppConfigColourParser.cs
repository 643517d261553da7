using System;
using System.Configuration;
using System.Drawing;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace NanoAppLib.ProcessedResultsRendering
{
	public static class AppConfigColourParser
	{
		private static readonly Color DefaultColorOnError = Color.White;


		/// <summary>
		/// Reads "r,g,b" or "r,g,b,a" from appSettings, or uses the fallback when the key is
		/// absent.
		/// </summary>
		public static Color GetColour(string key, String rgbColourCodeIfMissing)
		{
			return ConvertToColour(ConfigurationManager.AppSettings[key] ?? rgbColourCodeIfMissing);
		}

		public static Color GetColour(string key, String rgbColourCodeIfMissing, int alpha)
		{
			var rgbCode = ConfigurationManager.AppSettings[key] ?? rgbColourCodeIfMissing;
			var rgbColor = ConvertToColour(rgbCode);
			return Color.FromArgb(alpha, rgbColor);
		}

		private static Color ConvertToColour(string rgbCode)
		{
			if (rgbCode == null || !rgbCode.Any())
			{
				return DefaultColorOnError;
			}

			var parts = rgbCode.Split(',');
			if (parts.Length < 3 || parts.Length > 4)
			{
				return DefaultColorOnError;
			}

			// A component that fails to parse counts as 0, so "x,0,0" gives opaque black. An
			// unparseable alpha becomes 0 and so gives transparent.
			int.TryParse(parts[0], out var r);
			int.TryParse(parts[1], out var g);
			int.TryParse(parts[2], out var b);
			var alpha = 255;
			if (parts.Length == 4)
			{
				int.TryParse(parts[3], out alpha);
			}
			// treat zero alpha as a special case for the purposes of consistency with the rest of NanoMin(C#).
			// IE if alpha is zero then transparent is the only thing that's sensible
			if (alpha == 0)
			{
				return Color.Transparent;
			}
			// For example, "300,0,0" yields white.
			if (new[] { alpha, r, g, b }.Any(component => component < 0 || component > 255))
			{
				return DefaultColorOnError;
			}
			return Color.FromArgb(alpha, r, g, b);
		}
	}
}
