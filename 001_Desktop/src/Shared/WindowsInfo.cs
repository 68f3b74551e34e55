/*
 * Records one window's kind, state, position, size, visibility, colors and font.
 */
using Desktop;
using System;

namespace Shared
{
    public enum WindowType
    {
        /// <summary>
        /// Explicit numbers keep each kind's value fixed if members are reordered.
        /// </summary>
        Devices = 0,
        CashRegisters = 1,
        Reports = 2,
        SavedReports = 3,
        Main = 4,
        NotificationReport = 5
    }

    public class WindowInfo
    {
        public WindowType Type;
        public System.Windows.Forms.FormWindowState FormState;  //formState
        public int PosX;
        public int PosY;
        public int Width;
        public int Height;
        public bool IsVisible;
        /// <summary>
        /// Colors are stored as int, not Color.
        /// </summary>
        public int BackColor;
        public int ForeColor;
        public string CustomFont;
        public float CustomFontSize;
    }
}
