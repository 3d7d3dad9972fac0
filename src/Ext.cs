using System;
using System.Drawing;
using System.Windows.Forms;

namespace UnitAgent
{
    /// <summary>控件扩展。</summary>
    internal static class Ext
    {
        /// <summary>
        /// Shows the hint in a label over the box while it is empty and unfocused. The hint is never
        /// put into Text, and it shows where no cue banner does (Mono).
        /// </summary>
        public static void SetPlaceholder(TextBox tb, string hint)
        {
            Label lb = new Label { Text = hint, ForeColor = Theme.TextDim, BackColor = tb.BackColor, Font = tb.Font, AutoSize = true, Location = new Point(1, 1), Cursor = Cursors.IBeam };
            lb.Click += (s, e) => tb.Focus();
            EventHandler show = (s, e) => lb.Visible = tb.Text == "" && !tb.Focused;
            tb.TextChanged += show; tb.GotFocus += show; tb.LostFocus += show;
            tb.Controls.Add(lb);
        }
    }
}
