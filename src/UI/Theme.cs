using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace Mineza.Launcher.UI
{
    internal enum Face { Bold, SemiBold, Mono }

    // The launcher's palette, fonts and art. The colours are those of the sign-in page
    // (LoopbackCallback's PageTemplate), which is drawn in the same palette.
    internal sealed class Theme
    {
        public static readonly Color Background = Draw.Hex("#03070d");
        public static readonly Color BackgroundTop = Draw.Hex("#081627");

        public static readonly Color FrameHigh = Draw.Hex("#4cb6f6");
        public static readonly Color FrameLow = Draw.Hex("#1d6db0");
        public static readonly Color FrameTab = Draw.Hex("#61d6ff");
        public static readonly Color PanelTop = Draw.Hex("#071c33");
        public static readonly Color PanelBottom = Draw.Hex("#030f1d");
        public static readonly Color PanelEdge = Draw.Hex("#0b2a4a");

        public static readonly Color Text = Draw.Hex("#e3eef9");
        public static readonly Color TextDim = Draw.Hex("#a9bfd4");
        public static readonly Color TextFaint = Draw.Hex("#6c849b");
        public static readonly Color Rule = Draw.Alpha(Draw.Hex("#4cb6f6"), 0.22);
        public static readonly Color Link = Draw.Hex("#61d6ff");

        public static readonly Color SecondaryTop = Draw.Hex("#13263b");
        public static readonly Color SecondaryBottom = Draw.Hex("#0a1624");
        public static readonly Color SecondaryHover = Draw.Hex("#4cb6f6");
        public static readonly Color SecondaryBorder = Draw.Hex("#2b4763");
        public static readonly Color SecondaryText = Draw.Hex("#a9bfd4");

        // The warm button (#ffb12e), with a near-white sheet across its top.
        public static readonly Color[] ButtonStops =
        {
            Draw.Hex("#fff0c8"), Draw.Hex("#ffc757"), Draw.Hex("#ffb12e"), Draw.Hex("#e98f14"),
        };
        public static readonly float[] ButtonPositions = { 0f, 0.14f, 0.5f, 1f };
        public static readonly Color ButtonBorder = Draw.Hex("#8c4f08");
        public static readonly Color ButtonText = Draw.Hex("#0d131c");
        public static readonly Color ButtonNote = Draw.Hex("#5c3a0c");

        public static readonly Color Green = Draw.Hex("#4be08a");
        public static readonly Color Red = Draw.Hex("#ff6b5e");
        public static readonly Color Cyan = Draw.Hex("#9ee3ff");
        public static readonly Color Focus = Draw.Hex("#9ee3ff");

        private readonly Dictionary<(Face, float), Font> fonts = new Dictionary<(Face, float), Font>();

        public Theme()
        {
            // The logo and icon art are missing: blank placeholders, the logo the size of its box.
            Logo = new Bitmap(380, 83);
            using (var blank = new Bitmap(32, 32))
            {
                Icon = Icon.FromHandle(blank.GetHicon());
            }
        }

        public Icon Icon { get; }
        public Image Logo { get; }

        // A font sized in pixels, kept for the next call with the same face and size.
        public Font Font(Face face, float pixels)
        {
            if (!fonts.TryGetValue((face, pixels), out var font))
            {
                font = face == Face.Bold ? new Font(Sans, pixels, FontStyle.Bold, GraphicsUnit.Pixel)
                    // Where there is no Semibold family, bold is the nearer weight.
                    : face == Face.SemiBold ? new Font(Semibold ?? Sans, pixels, Semibold != null ? FontStyle.Regular : FontStyle.Bold, GraphicsUnit.Pixel)
                    : new Font(Monospace, pixels, FontStyle.Regular, GraphicsUnit.Pixel);
                fonts[(face, pixels)] = font;
            }
            return font;
        }

        // The Windows faces, or the runtime's generic ones where they aren't installed (Mono).
        private static readonly FontFamily[] Installed = new InstalledFontCollection().Families;
        private static readonly FontFamily Sans = Family("Segoe UI") ?? FontFamily.GenericSansSerif;
        private static readonly FontFamily Semibold = Family("Segoe UI Semibold");
        private static readonly FontFamily Monospace = Family("Consolas") ?? FontFamily.GenericMonospace;

        private static FontFamily Family(string name)
        {
            return Installed.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
