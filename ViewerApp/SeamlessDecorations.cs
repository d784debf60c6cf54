/*
 * Supplies two seamless-window decorators through GetDecorators. One appends a fixed suffix to a
 * window title; the other stamps an overlay image onto the bottom-right of a window icon. Each
 * call builds new instances, title decorator first, so each icon decorator loads its overlay from
 * the resource dictionary on its own first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DcvWpf;


namespace ViewerApp
{
    static class DcvDefaultSeamlessDecorator
    {
        private class DcvDefaultSeamlessTitleDecorator : ISeamlessWindowsDecorator
        {

            public SeamlessWindowsDecoratorType DecoratorType => SeamlessWindowsDecoratorType.Title;

            public object DecorateWindowComponent(object component)
            {
                return $"{component} - WorkSpaces Apps";
            }
        }

        private class DcvDefaultSeamlessIconDecorator : ISeamlessWindowsDecorator
        {
            private BitmapImage overlay = null;
            private bool initialized = false;
            public SeamlessWindowsDecoratorType DecoratorType => SeamlessWindowsDecoratorType.Icon;

            public object DecorateWindowComponent(object component)
            {
                if (component is BitmapSource icon)
                {
                    // The overlay is looked up once per decorator instance and reused for every
                    // later icon.
                    if (!initialized)
                    {
                        ResourceDictionary seamlessDecorationsResource = new ResourceDictionary();
                        seamlessDecorationsResource.Source = new Uri("SeamlessDecorations/SeamlessDecorationResources.xaml", UriKind.Relative);
                        overlay = seamlessDecorationsResource["SeamlessOverlayLarge"] as BitmapImage;
                        initialized = true;
                    }

                    // The target keeps the icon's own pixel size and DPI.
                    RenderTargetBitmap result = new RenderTargetBitmap(icon.PixelWidth, icon.PixelHeight,
                        icon.DpiX, icon.DpiY, PixelFormats.Pbgra32);

                    // DrawingContext works in 1/96-inch units, so pixel sizes are converted: a
                    // 64-pixel icon at 192 dpi gives scale 0.5 and a 32-unit rectangle, which
                    // renders back to 64 pixels.
                    var scaleX = 96 / icon.DpiX;
                    var scaleY = 96 / icon.DpiY;

                    DrawingVisual drawingVisual = new DrawingVisual();
                    using (DrawingContext drawContext = drawingVisual.RenderOpen())
                    {
                        drawContext.DrawImage(icon, new Rect(0, 0, icon.PixelWidth * scaleX, icon.PixelHeight * scaleY));
                        double overlayScale = 0.5;
                        // The overlay fills the bottom-right quarter: for a 32-pixel icon at 96
                        // dpi it is 16 by 16, placed at (16, 16).
                        double overlayWidth = icon.PixelWidth * overlayScale * scaleX;
                        double overlayHeight = icon.PixelHeight * overlayScale * scaleY;
                        drawContext.DrawImage(overlay, new Rect(
                            (icon.PixelWidth * scaleX) - overlayWidth,
                            (icon.PixelHeight * scaleY) - overlayHeight,
                            overlayWidth, overlayHeight));
                    }
                    result.Render(drawingVisual);
                    return result;
                }

                // Components that are not bitmaps pass through unchanged.
                return component;
            }
        }

        internal static ISeamlessWindowsDecorator[] GetDecorators() {
            var l = new List<ISeamlessWindowsDecorator> {
                new DcvDefaultSeamlessTitleDecorator(),
                new DcvDefaultSeamlessIconDecorator(),
            };
            return l.ToArray();
        }
    }

}
