using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MelnoLor
{
    /// <summary>
    /// One check's row: number, title, status badge, the wrapped detail text and one button per
    /// Act. A button runs its Act, then has the owner run the checks again.
    /// </summary>
    internal class CheckRow : Panel
    {
        private readonly MainForm owner;
        private readonly int number;
        private readonly float k;
        private readonly Font fTitle, fText, fBadge, fNum, fBtn;
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public CheckDef Def { get; set; }
        public CheckResult Result { get; private set; }

        public CheckRow(MainForm owner, CheckDef def, int number, float k, Font title, Font text, Font badge, Font num, Font button)
        {
            this.owner = owner; Def = def; this.number = number; this.k = k;
            fTitle = title; fText = text; fBadge = badge; fNum = num; fBtn = button;
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Glass.Panel;
        }

        private int S(float px) { return (int)Math.Round(px * k); }
        private int TextLeft { get { return S(60); } }
        private int TextWidth(int width) { return Math.Max(S(40), width - TextLeft - S(18)); }

        private const TextFormatFlags Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

        public void SetResult(CheckResult r)
        {
            Result = r;
            foreach (var b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            foreach (var a in r.Actions)
            {
                var b = new FlatButton(fBtn, k) { Text = a.Text, Primary = a.Primary };
                b.Click += delegate { a.Run(); owner.AfterAction(); };
                buttons.Add(b);
                Controls.Add(b);
            }
            LayoutButtons();
            Invalidate();
        }

        private int DetailHeight(int width)
        {
            if (Result == null || string.IsNullOrEmpty(Result.Detail)) return 0;
            return TextRenderer.MeasureText(Result.Detail, fText, new Size(TextWidth(width), int.MaxValue), Wrap).Height;
        }

        public int MeasureHeight(int width)
        {
            return S(44) + DetailHeight(width) + (buttons.Count > 0 ? S(46) : 0) + S(14);
        }

        public void LayoutButtons()
        {
            int x = TextLeft, y = S(44) + DetailHeight(Width) + S(10);
            foreach (var b in buttons)
            {
                var sz = b.PreferredSize;
                b.SetBounds(x, y, sz.Width, S(34));
                x += sz.Width + S(8);
            }
        }

        private static Color ColorOf(St s)
        {
            switch (s)
            {
                case St.Ok: return Theme.Ok;
                case St.Warn: return Theme.Warn;
                case St.Fail: return Theme.Red;
                default: return Theme.Muted;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var br = new SolidBrush(Parent != null ? Parent.BackColor : Theme.Bg)) g.FillRectangle(br, ClientRectangle);
            Glass.Box(g, new Rectangle(0, 0, Width, Height), S(10), Glass.Panel, Glass.Border);

            const TextFormatFlags one = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
            var col = Result != null ? ColorOf(Result.Status) : Theme.Muted;
            Glass.Dot(g, S(30), S(27), S(30), Glass.Border);
            TextRenderer.DrawText(g, number.ToString("00"), fNum, new Rectangle(S(15), S(12), S(30), S(30)), Theme.Text,
                one | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            int badgeLeft = Width - S(18);
            if (Result != null)
            {
                var ts = TextRenderer.MeasureText(g, Result.Badge, fBadge, Size.Empty, one);
                var pill = new Rectangle(Width - S(18) - ts.Width - S(22), S(14), ts.Width + S(22), S(24));
                Glass.Box(g, pill, pill.Height / 2f, Glass.Panel, col);
                TextRenderer.DrawText(g, Result.Badge, fBadge, new Point(pill.X + S(11), pill.Y + (pill.Height - ts.Height) / 2), col, one);
                badgeLeft = pill.X;
            }
            TextRenderer.DrawText(g, Def.Title, fTitle, new Rectangle(TextLeft, S(15), Math.Max(0, badgeLeft - S(10) - TextLeft), S(24)), Theme.Text,
                one | TextFormatFlags.EndEllipsis);
            if (Result != null && !string.IsNullOrEmpty(Result.Detail))
                TextRenderer.DrawText(g, Result.Detail, fText, new Rectangle(TextLeft, S(44), TextWidth(Width), DetailHeight(Width)), Theme.Muted, Wrap);
        }
    }
}
