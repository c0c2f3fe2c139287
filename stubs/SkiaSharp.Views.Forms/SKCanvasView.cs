// Stands in for SkiaSharp.Views.Forms.SKCanvasView: PaintSurface is raised on a real SKSurface of the view's size in pixels whenever the view is invalidated or resized (as the Android renderer draws it), and the last frame is kept.
using System;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
        {
            Surface = surface;
            Info = info;
        }

        public SKSurface Surface { get; }

        public SKImageInfo Info { get; }
    }

    public class SKCanvasView : View
    {
        readonly object m_Lock = new object();
        bool m_PaintPending;
        SKImage m_LastFrame;
        int m_PaintCount;

        public SKCanvasView()
        {
        }

        // The size of the last surface painted, in pixels.
        public SKSize CanvasSize { get; private set; }

        // How many frames were painted.
        public int PaintCount
        {
            get
            {
                lock (m_Lock)
                    return m_PaintCount;
            }
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;

        // Asks for a new frame: painted on the next turn of the main loop, once the view has a size and is visible.
        public void InvalidateSurface()
        {
            lock (m_Lock)
            {
                if (m_PaintPending)
                    return;
                m_PaintPending = true;
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                lock (m_Lock)
                    m_PaintPending = false;
                Paint();
            });
        }

        // Paints a frame now (what the renderer does when Android draws the view); false when the view has no size or is hidden.
        public bool Paint()
        {
            if (Width <= 0 || Height <= 0 || !IsVisible)
                return false;
            double scale = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Density;
            var info = new SKImageInfo((int)Math.Ceiling(Width * scale), (int)Math.Ceiling(Height * scale), SKImageInfo.PlatformColorType, SKAlphaType.Premul);
            using (SKSurface surface = SKSurface.Create(info))
            {
                if (surface == null)
                    return false;
                CanvasSize = new SKSize(info.Width, info.Height);
                OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                surface.Canvas.Flush();
                SKImage frame = surface.Snapshot();
                lock (m_Lock)
                {
                    m_LastFrame?.Dispose();
                    m_LastFrame = frame;
                    m_PaintCount++;
                }
            }
            return true;
        }

        // The last frame painted, as PNG bytes (null before the first).
        public byte[] GetLastFramePng()
        {
            lock (m_Lock)
            {
                if (m_LastFrame == null)
                    return null;
                using (SKData data = m_LastFrame.Encode(SKEncodedImageFormat.Png, 100))
                    return data.ToArray();
            }
        }

        // The last frame painted, as a bitmap the caller owns (null before the first).
        public SKBitmap GetLastFrame()
        {
            lock (m_Lock)
                return m_LastFrame == null ? null : SKBitmap.FromImage(m_LastFrame);
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) => new SizeRequest(new Size(40, 40));
    }

    public static class Extensions
    {
        public static SKColor ToSKColor(this Color color) =>
            new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
    }
}
