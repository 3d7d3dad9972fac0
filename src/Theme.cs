using System.Drawing;
using System.Windows.Forms;

namespace UnitAgent
{
    /// <summary>暗色红系主题。</summary>
    internal static class Th
    {
        /// <summary>
        /// Surface tones step up from Bg to Card to Card2, so nested panels stay
        /// distinguishable on the dark base.
        /// </summary>
        public static readonly Color Bg = Color.FromArgb(13, 10, 10);
        public static readonly Color Card = Color.FromArgb(26, 20, 20);
        public static readonly Color Card2 = Color.FromArgb(34, 26, 26);
        public static readonly Color Bd = Color.FromArgb(48, 37, 37);
        public static readonly Color Tx = Color.FromArgb(240, 232, 232);
        public static readonly Color Tx2 = Color.FromArgb(162, 144, 144);
        public static readonly Color Tx3 = Color.FromArgb(109, 95, 95);
        public static readonly Color Ac = Color.FromArgb(255, 59, 59);
        public static readonly Color Ac2 = Color.FromArgb(255, 122, 69);
        public static readonly Color Ok = Color.FromArgb(61, 220, 151);
        public static readonly Color Wn = Color.FromArgb(255, 184, 77);
        /// <summary>
        /// These fonts are shared by every control that uses them. Disposing one breaks all later
        /// drawing with it.
        /// </summary>
        public static readonly Font F = new Font("Microsoft YaHei UI", 9.0f);
        public static readonly Font FB = new Font("Microsoft YaHei UI", 11.0f, FontStyle.Bold);
        public static readonly Font FT = new Font("Microsoft YaHei UI", 16.0f, FontStyle.Bold);
        public static readonly Font FM = new Font("Consolas", 10.0f);
    }
}
