// Stands in for SkiaSharp.Views.Maui (not served here): SKCanvasView drawing on real SkiaSharp surfaces of its laid-out size, SKPaintSurfaceEventArgs.
using Caldarix.Stubs;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;

namespace SkiaSharp.Views.Maui
{
	public class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
	{
		public SKSurface Surface { get; } = surface;
		public SKImageInfo Info { get; } = info;
	}
}

namespace SkiaSharp.Views.Maui.Controls
{
	/// <summary>
	/// Paints on the UI loop (repeated invalidations coalesce) onto a new surface of its size times the display density;
	/// the subscriber owns the surface. The last frame is kept as an image for the device.
	/// </summary>
	public class SKCanvasView : View
	{
		int pending;
		public SKCanvasView() => SizeChanged += (s, e) => InvalidateSurface();

		public bool EnableTouchEvents { get; set; }
		public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
		/// <summary>The last painted frame (device side; read it on the UI loop).</summary>
		public SKImage LastFrame { get; private set; }

		public void InvalidateSurface()
		{
			if (Interlocked.Exchange(ref pending, 1) == 0)
				UiLoop.Post(Paint);
		}

		// Like a native view: the requested size, else what the parent offers.
		protected override Size MeasureOverride(double widthConstraint, double heightConstraint) =>
			new(Side(WidthRequest, widthConstraint), Side(HeightRequest, heightConstraint));

		static double Side(double request, double constraint) => request >= 0 ? request : double.IsInfinity(constraint) ? 0 : constraint;

		void Paint()
		{
			if (Interlocked.Exchange(ref pending, 0) == 0) return;
			// Not laid out yet: take the requested size, as a native view measured alone would.
			if ((Width <= 0 || Height <= 0) && WidthRequest > 0 && HeightRequest > 0)
			{
				var view = (IView)this;
				view.Measure(WidthRequest, HeightRequest);
				view.Arrange(new Rect(Math.Max(X, 0), Math.Max(Y, 0), WidthRequest, HeightRequest));
				pending = 0;  // this paint already has the new size
			}
			var density = DeviceDisplay.Current.MainDisplayInfo.Density;
			var info = new SKImageInfo((int)Math.Round(Width * density), (int)Math.Round(Height * density));
			if (info.Width <= 0 || info.Height <= 0) return;  // a view without size does not draw
			if (PaintSurface is null) return;
			var surface = SKSurface.Create(info);
			PaintSurface.Invoke(this, new(surface, info));
			var frame = surface.Snapshot();
			LastFrame?.Dispose();
			LastFrame = frame;
		}

		/// <summary>Writes the last frame as a PNG file (device side); false when nothing was painted yet.</summary>
		public bool SaveLastFrame(string pngPath) => UiLoop.Run(() =>
		{
			if (LastFrame is null) return false;
			using var data = LastFrame.Encode(SKEncodedImageFormat.Png, 100);
			using var file = File.Create(pngPath);
			data.SaveTo(file);
			return true;
		});
	}
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
	public static class AppHostBuilderExtensions
	{
		/// <summary>The real one registers SKCanvasView's platform handler; the stand-in view needs none.</summary>
		public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
	}
}
