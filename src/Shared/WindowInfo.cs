/*
 * Plain record of one window's kind, state, position, size, visibility, colors and font, held in
 * public fields.
 */
using System;
using System.Windows.Forms;

namespace Shared
{
    public class WindowInfo
    {
        public WindowType Type;
        public FormWindowState FormState;
        public int PosX;
        public int PosY;
        public int Width;
        public int Height;
        public bool IsVisible;
        /// <summary>
        /// Colors are kept as integers, not as Color values.
        /// </summary>
        public int BackColor;
        public int ForeColor;
        public string CustomFont;
        public float CustomFontSize;
    }
}
