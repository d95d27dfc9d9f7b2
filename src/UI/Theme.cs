/*
 * Holds the colours and fonts that the windows share as static read-only fields, so that controls
 * built from them look alike.
 */
using System.Drawing;

namespace LanmeLor.UI
{
    /// <summary>
    /// Colours and fonts shared by the viewer's windows: plain and light.
    /// </summary>
    public static class Theme
    {
        public static readonly Color Surface = Color.White;
        public static readonly Color Text = Color.FromArgb(32, 32, 32);
        public static readonly Color TextSecondary = Color.FromArgb(96, 96, 96);
        public static readonly Color BorderStrong = Color.FromArgb(160, 160, 160);
        public static readonly Color Hover = Color.FromArgb(229, 241, 251);

        /// <summary>
        /// These fonts are created once per process and shared between controls, so no single
        /// control should dispose them.
        /// </summary>
        public static readonly Font Body = new Font("Segoe UI", 9F);
        public static readonly Font BodySemibold = new Font("Segoe UI", 9F, FontStyle.Bold);
    }
}
