/*
 * Draws owner-painted controls with rounded corners. FlatBtn paints its whole face itself,
 * tracking a hover flag set by mouse enter and leave events. StatCard paints a rounded card with a
 * large number over a small label. Both controls build their outline with the shared Round helper,
 * filling it and then stroking the border.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace UnitAgent
{
    /// <summary>圆角扁平按钮。</summary>
    internal class FlatBtn : Button
    {
        public Color Fill = Theme.Card2;
        public Color FillHover = Color.FromArgb(44, 34, 34);
        public Color Line = Theme.Border;
        public Color TextCol = Theme.Text;
        bool hov;
        public FlatBtn()
        {
            // UserPaint with AllPaintingInWmPaint makes OnPaint the only drawing, and double
            // buffering stops hover repaints from flickering.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.FlatStyle = FlatStyle.Flat; this.FlatAppearance.BorderSize = 0;
            this.Font = Theme.BodyFont; this.Height = 32; this.Cursor = Cursors.Hand;
            this.BackColor = Theme.Card; this.ForeColor = Theme.Text;
        }
        /// <summary>
        /// Invalidate forces a repaint so the hover fill shows at once.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hov = true; this.Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hov = false; this.Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A disabled button ignores hover and uses the plain card colour.
            Color f = this.Enabled ? (hov ? FillHover : Fill) : Theme.Card;
            using (SolidBrush br = new SolidBrush(f))
            using (GraphicsPath p = Round(this.ClientRectangle, 9)) g.FillPath(br, p);
            using (Pen pen = new Pen(Line))
            using (GraphicsPath p = Round(this.ClientRectangle, 9)) g.DrawPath(pen, p);
            TextRenderer.DrawText(g, this.Text, this.Font, this.ClientRectangle, this.Enabled ? TextCol : Theme.TextDim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        /// <summary>
        /// d is the corner diameter. The "- 1" keeps the right and bottom arcs inside the client
        /// area so the stroked border is not clipped. For a 100x32 rectangle with radius 9, d is 18
        /// and the top-right arc starts at x = 81.
        /// </summary>
        public static GraphicsPath Round(Rectangle r, int rad)
        {
            GraphicsPath p = new GraphicsPath(); int d = rad * 2;
            p.AddArc(r.X, r.Y, d, d, 180, 90); p.AddArc(r.Right - d - 1, r.Y, d, d, 270, 90);
            p.AddArc(r.Right - d - 1, r.Bottom - d - 1, d, d, 0, 90); p.AddArc(r.X, r.Bottom - d - 1, d, d, 90, 90);
            p.CloseFigure(); return p;
        }
    }

    /// <summary>统计卡片。</summary>
    internal class StatCard : Panel
    {
        /// <summary>
        /// These are plain fields, so after changing them the caller must Invalidate the card to
        /// see the update.
        /// </summary>
        public string Num = "0", Label = "";
        public Color NumColor = Theme.Accent;
        public StatCard()
        {
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.BackColor = Theme.Card; this.Height = 74;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush br = new SolidBrush(Theme.Card)) using (GraphicsPath p = FlatBtn.Round(this.ClientRectangle, 12)) g.FillPath(br, p);
            using (Pen pen = new Pen(Theme.Border)) using (GraphicsPath p = FlatBtn.Round(this.ClientRectangle, 12)) g.DrawPath(pen, p);
            // This 17pt font is created and disposed on each paint.
            using (SolidBrush br = new SolidBrush(NumColor)) using (Font f = new Font("Microsoft YaHei UI", 17, FontStyle.Bold)) g.DrawString(Num, f, br, 14, 10);
            // Fixed pixel offsets place the number near the top and the label lower down inside
            // the 74-pixel-high card.
            using (SolidBrush br = new SolidBrush(Theme.TextDim)) g.DrawString(Label, Theme.BodyFont, br, 15, 47);
        }
    }
}
