/*
 * Renders a given string as a 180 by 50 pixel bitmap: a light background, eight grey lines between
 * random points, then each character in bold 22-pixel sans-serif at its own slightly random
 * height. The caller owns the returned Image and must dispose it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;

namespace LanneDor.MELTANIA.Common
{
    /// <summary>Draws the captcha words on a noisy background (System.Drawing over libgdiplus).</summary>
    public static class CaptchaImage
    {
        public static Image GetImage(string words)
        {
            const int width = 180, height = 50;
            // Unlike the graphics, pen and font, the bitmap is not disposed here, because it is
            // the return value.
            var bitmap = new Bitmap(width, height);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.WhiteSmoke);
            using var pen = new Pen(Color.LightSlateGray);
            for (var i = 0; i < 8; i++)
            {
                graphics.DrawLine(pen, RandomNumberGenerator.GetInt32(width), RandomNumberGenerator.GetInt32(height),
                    RandomNumberGenerator.GetInt32(width), RandomNumberGenerator.GetInt32(height));
            }
            using var font = new Font(FontFamily.GenericSansSerif, 22, FontStyle.Bold, GraphicsUnit.Pixel);
            for (var i = 0; i < words.Length; i++)
            {
                // Characters step 27 pixels right from x = 10 and sit 8 to 17 pixels down; for
                // example, the third (i = 2) starts at x = 64.
                graphics.DrawString(words[i].ToString(), font, Brushes.DarkSlateBlue, 10 + i * 27, 8 + RandomNumberGenerator.GetInt32(10));
            }
            return bitmap;
        }
    }
}
