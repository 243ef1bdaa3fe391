using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Mineza.Launcher.UI
{
    // SKELETON: to be written.
    internal enum Face { Bold, SemiBold, Mono }

    internal sealed class Theme
    {
        public Icon Icon { get; }
        public Image Logo { get; }
        public Font Font(Face face, float pixels) { throw new NotImplementedException(); }

        public static readonly Color Background, BackgroundTop, FrameHigh, FrameLow, FrameTab, PanelTop, PanelBottom, PanelEdge,
            Text, TextDim, TextFaint, Rule, Link, SecondaryTop, SecondaryBottom, SecondaryHover, SecondaryBorder, SecondaryText,
            ButtonBorder, ButtonText, ButtonNote, Green, Red, Cyan, Focus;
        public static readonly Color[] ButtonStops = new Color[0];
        public static readonly float[] ButtonPositions = new float[0];
    }

    internal static class Draw
    {
        public static void Smooth(Graphics g) { throw new NotImplementedException(); }
        public static Color Alpha(Color color, double alpha) { throw new NotImplementedException(); }
        public static Color Hex(string hex) { throw new NotImplementedException(); }
        public static GraphicsPath Rounded(RectangleF box, float radius) { throw new NotImplementedException(); }
        public static GraphicsPath Chamfer(RectangleF box, float cut) { throw new NotImplementedException(); }
        public static float Spaced(Graphics g, string text, Font font, Color color, float x, float y, float spacing) { throw new NotImplementedException(); }
        public static float MeasureSpaced(Graphics g, string text, Font font, float spacing) { throw new NotImplementedException(); }
        public static float Measure(Graphics g, string text, Font font) { throw new NotImplementedException(); }
        public static void Fitted(Graphics g, string text, Font font, Color color, RectangleF box, StringAlignment alignment = StringAlignment.Near, StringTrimming trimming = StringTrimming.EllipsisCharacter) { throw new NotImplementedException(); }
        public static Color Disabled(Color color) { throw new NotImplementedException(); }
        public static Color Brightness(Color color, double factor) { throw new NotImplementedException(); }
        public static Layer Glow(RectangleF box, float radius, Action<Graphics> paint) { throw new NotImplementedException(); }
    }

    internal sealed class Layer : IDisposable
    {
        public void DrawOn(Graphics g) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
