using System;
using System.IO;
using Microsoft.Maui.Controls;
using SkiaSharp;
using Svg.Skia;

namespace LorsaRel.Services
{
    /// <summary>
    /// Carga íconos SVG de la carpeta de la aplicación como imágenes PNG, opcionalmente teñidos
    /// </summary>
    public static class SvgImageLoader
    {
        /// <summary>
        /// Devuelve null si el archivo no existe o no se puede dibujar
        /// </summary>
        public static ImageSource? LoadSvg(string fileName, SKColor? tint = null)
        {
            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, fileName);
                if (!File.Exists(path))
                {
                    Logger.Warn($"SVG not found: {path}");
                    return null;
                }

                using var svg = new SKSvg();
                var picture = svg.Load(path);
                if (picture == null)
                    return null;

                var size = picture.CullRect;
                using var bitmap = new SKBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
                using (var canvas = new SKCanvas(bitmap))
                using (var paint = new SKPaint())
                {
                    canvas.Clear(SKColors.Transparent);
                    // El tinte conserva la transparencia de cada píxel y cambia solo su color
                    if (tint.HasValue)
                        paint.ColorFilter = SKColorFilter.CreateBlendMode(tint.Value, SKBlendMode.SrcIn);
                    canvas.DrawPicture(picture, -size.Left, -size.Top, paint);
                }

                using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
                var bytes = data.ToArray();
                return ImageSource.FromStream(() => new MemoryStream(bytes));
            }
            catch (Exception ex)
            {
                Logger.Error($"Error loading SVG {fileName}: {ex.Message}");
                return null;
            }
        }
    }
}
