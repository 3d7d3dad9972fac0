/*
 * Holds the shared dark, red-accented palette and fonts that the custom controls use for drawing.
 * Everything is a static readonly field, so one Color or Font instance is shared by every user.
 * The fonts are never disposed here, so callers must not dispose them either.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UnitAgent
{
    /// <summary>暗色红系主题。</summary>
    internal static class Theme
    {
        /// <summary>
        /// Background, Card and Card2 step upward in brightness, giving panels layered over the
        /// window a faint contrast.
        /// </summary>
        public static readonly Color Background = Color.FromArgb(13, 10, 10);
        public static readonly Color Card = Color.FromArgb(26, 20, 20);
        public static readonly Color Card2 = Color.FromArgb(34, 26, 26);
        public static readonly Color Border = Color.FromArgb(48, 37, 37);
        /// <summary>
        /// Text, TextMuted and TextDim step down, with TextDim used for disabled button text and
        /// card labels.
        /// </summary>
        public static readonly Color Text = Color.FromArgb(240, 232, 232);
        public static readonly Color TextMuted = Color.FromArgb(162, 144, 144);
        public static readonly Color TextDim = Color.FromArgb(109, 95, 95);
        /// <summary>
        /// Accent is the default colour for the big StatCard number.
        /// </summary>
        public static readonly Color Accent = Color.FromArgb(255, 59, 59);
        public static readonly Color AccentAlt = Color.FromArgb(255, 122, 69);
        public static readonly Color Success = Color.FromArgb(61, 220, 151);
        public static readonly Color Warning = Color.FromArgb(255, 184, 77);
        public static readonly Font BodyFont = new Font("Microsoft YaHei UI", 9.0f);
        public static readonly Font BoldFont = new Font("Microsoft YaHei UI", 11.0f, FontStyle.Bold);
        public static readonly Font TitleFont = new Font("Microsoft YaHei UI", 16.0f, FontStyle.Bold);
        /// <summary>
        /// Monospaced font, for aligned output such as codes or logs.
        /// </summary>
        public static readonly Font MonoFont = new Font("Consolas", 10.0f);
    }
}
