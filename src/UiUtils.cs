/*
 * Shared helpers for the owner-drawn controls. UiUtils scales logical 96-DPI pixels to the screen's
 * DPI, builds rounded-rectangle paths, blends colors and makes pixel-sized fonts. Loc holds the
 * Turkish/English choice: Pick returns the text for the current language, which is read once from
 * HKCU\SOFTWARE\SolraDor (value Language) and written back by SaveLanguage, so it survives restarts.
 * With nothing saved, Turkish is chosen when the Windows UI language is Turkish.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using Microsoft.Win32;

namespace SolraDor
{
    public static class UiUtils
    {
        private static float dpiScale = -1f;

        private static float Scale
        {
            get
            {
                if (dpiScale <= 0f)
                {
                    float dpi = 96f;
                    try
                    {
                        using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX;
                    }
                    catch { }
                    dpiScale = dpi > 0f ? dpi / 96f : 1f;
                }
                return dpiScale;
            }
        }

        public static int S(int logicalPx)
        {
            return (int)Math.Round(logicalPx * Scale);
        }

        public static float SF(float logicalPx)
        {
            return logicalPx * Scale;
        }

        public static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int d = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
            if (d <= 0)
            {
                path.AddRectangle(bounds);
                return path;
            }
            path.AddArc(bounds.X, bounds.Y, d, d, 180, 90);
            path.AddArc(bounds.Right - d, bounds.Y, d, d, 270, 90);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        public static Color BlendColor(Color from, Color to, float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return Color.FromArgb(
                (int)Math.Round(from.A + (to.A - from.A) * t),
                (int)Math.Round(from.R + (to.R - from.R) * t),
                (int)Math.Round(from.G + (to.G - from.G) * t),
                (int)Math.Round(from.B + (to.B - from.B) * t));
        }

        public static Font PxFont(string family, float px, FontStyle style)
        {
            return new Font(family, SF(px), style, GraphicsUnit.Pixel);
        }
    }

    public static class Loc
    {
        private const string REG_PREFS_KEY = @"SOFTWARE\SolraDor";
        private static bool? isTurkish;

        public static bool IsTurkish
        {
            get
            {
                if (!isTurkish.HasValue)
                {
                    bool tr = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr";
                    try
                    {
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_PREFS_KEY, false))
                        {
                            object val = key == null ? null : key.GetValue("Language", null);
                            if (val != null) tr = string.Equals(val.ToString(), "tr", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                    catch { }
                    isTurkish = tr;
                }
                return isTurkish.Value;
            }
        }

        public static string Pick(string turkish, string english)
        {
            return IsTurkish ? turkish : english;
        }

        public static void SaveLanguage(bool turkish)
        {
            isTurkish = turkish;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REG_PREFS_KEY))
                {
                    if (key != null) key.SetValue("Language", turkish ? "tr" : "en", RegistryValueKind.String);
                }
            }
            catch { }
        }
    }
}
