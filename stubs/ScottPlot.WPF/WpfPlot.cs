// STAND-IN for the ScottPlot.WPF control package, which is not served here. It owns a real
// ScottPlot 5 Plot and, on Refresh and on resize, renders it at the control's actual size (scale
// factor 1) and shows the image, so Plot.GetCoordinates/GetPixel match positions taken with
// e.GetPosition(control). It has none of the package's own mouse interaction.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace ScottPlot.WPF
{
    public class WpfPlot : Control
    {
        private WriteableBitmap _image;

        public Plot Plot { get; } = new Plot();

        public WpfPlot()
        {
            // A painted background lets mouse events reach the control where the image is empty.
            Background = Brushes.Transparent;
            Focusable = true;
            SizeChanged += (s, e) => Refresh();
        }

        public void Refresh()
        {
            int width = (int)Math.Floor(ActualWidth), height = (int)Math.Floor(ActualHeight);
            if (width < 1 || height < 1)
            {
                _image = null;
                InvalidateVisual();
                return;
            }

            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using (var bitmap = new SKBitmap(info))
            using (var canvas = new SKCanvas(bitmap))
            {
                Plot.Render(canvas, width, height);
                canvas.Flush();
                if (_image == null || _image.PixelWidth != width || _image.PixelHeight != height)
                    _image = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
                _image.WritePixels(new Int32Rect(0, 0, width, height), bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_image != null)
                drawingContext.DrawImage(_image, new Rect(0, 0, _image.PixelWidth, _image.PixelHeight));
        }
    }
}
