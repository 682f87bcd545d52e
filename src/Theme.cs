using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace MelnoLor
{
    // The dark palette every window shares.
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(16, 17, 21);
        public static readonly Color Text = Color.FromArgb(236, 237, 240);
        public static readonly Color Muted = Color.FromArgb(138, 142, 153);
        public static readonly Color Red = Color.FromArgb(226, 48, 58);
        public static readonly Color Ok = Color.FromArgb(60, 200, 120);
        public static readonly Color Warn = Color.FromArgb(240, 180, 60);
        /// <summary>The heavy face of the italic titles; Windows falls back to its default font without it.</summary>
        public const string HeavyFamily = "Segoe UI Black";
    }

    // Drawing helpers for the rounded "glass" boxes (the server pill, the rows).
    internal static class Glass
    {
        public static readonly Color Panel = Color.FromArgb(26, 28, 34);
        public static readonly Color Border = Color.FromArgb(44, 47, 56);

        public static void Box(Graphics g, Rectangle r, float radius, Color fill, Color border)
        {
            float d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            using (var path = new GraphicsPath())
            {
                if (d <= 0) path.AddRectangle(r);
                else
                {
                    path.AddArc(r.X, r.Y, d, d, 180, 90);
                    path.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
                    path.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90);
                    path.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
                    path.CloseFigure();
                }
                using (var br = new SolidBrush(fill)) g.FillPath(br, path);
                using (var pen = new Pen(border)) g.DrawPath(pen, path);
            }
        }

        public static void Dot(Graphics g, float cx, float cy, int diameter, Color c)
        {
            using (var br = new SolidBrush(c)) g.FillEllipse(br, cx - diameter / 2f, cy - diameter / 2f, diameter, diameter);
        }
    }
}
