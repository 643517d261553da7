/*
 * Colours a greyscale texture layer into an output bitmap through a heat map, or copies it
 * unchanged when there is no heat map or the grayscale one is chosen. Blending a texture with an
 * overlay is handed to the injected shader. Both bitmaps stay locked while colouring, and the
 * texture's pixel format picks between a per-pixel 32-bit path and an indexed 8-bit path.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using PyramidRenderer.Shaders;
using NanoMineralModel;
using Rendario.Applications.NanoMineral.BasicTypes;
using Rendario.Applications.NanoMineral.Utils;

// ReSharper disable once CheckNamespace
namespace NanoAppLib.ProcessedResultsRendering
{
    public class TextureLayerRenderer
	{
		private readonly SmartOverlayShader _pixelShader;

		public TextureLayerRenderer(SmartOverlayShader pixelShader)
		{
			_pixelShader = pixelShader;
		}

		public void RenderTextureLayer(Bitmap textureLayer, IHeatMap heatMap, bool withMineralLayers, Bitmap outputImage)
		{
			// The grayscale map needs no remapping, so a plain copy is enough.
			if (heatMap == null || heatMap == HeatMapFactory.GrayscaleHeatMap)
			{
				textureLayer.DrawInto(outputImage);
				return;
			}

			using (var write = LockedBitmap.CreateWriteOnly(outputImage))
			using (var read = LockedBitmap.CreateReadonly(textureLayer))
			{
				var pixelFormat = textureLayer.PixelFormat;
				Trace.Assert(pixelFormat == PixelFormat.Format32bppArgb ||
				             pixelFormat == PixelFormat.Format8bppIndexed);

				if (pixelFormat == PixelFormat.Format8bppIndexed)
				{
					RenderIndexedGrayscaleImage(heatMap, write, read);
					return;
				}

				Render32RgbaImage(heatMap, write, read);
			}
		}

		private static void Render32RgbaImage(IHeatMap heatMap, LockedBitmap destination, LockedBitmap source)
		{
			if (source.BytesPerPixel != 4)
			{
				return;
			}

			for (var y = 0; y < destination.Height; y++)
			{
				for (var x = 0; x < destination.Width; x++)
				{
					// Only the green channel is read as the intensity, so a zero green such as
					// pure black becomes transparent.
					source.GetPixel(x, y, out _, out var g, out _, out _);
					destination[x, y] = g == 0 ? Color.Transparent : heatMap.GetColour(g);
				}
			}
		}

		/// <summary>
		/// faster than calling GetPixel
		/// </summary>
		private static void RenderIndexedGrayscaleImage(IHeatMap heatMap, LockedBitmap destination, LockedBitmap source)
		{
			if (source.BytesPerPixel != 1)
			{
				return;
			}

			for (var y = 0; y < destination.Height; y++)
			{
				// Offset of the row's first pixel; incrementing it walks the row in order, with no
				// per-pixel coordinate arithmetic.
				var i = source.PixelOffset(0, y);
				for (var x = 0; x < destination.Width; x++)
				{
					var value = source.GetPixelIndex(i++);
					destination[x, y] = value == 0 ? Color.Transparent : heatMap.GetColour(value);
				}
			}
		}

		public void RenderSmartOverlay(Bitmap textureBitmap, Bitmap overlay, Bitmap output)
		{
			_pixelShader.Run(textureBitmap, overlay, output);
		}
	}
}
