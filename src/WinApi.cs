using System;
using System.Runtime.InteropServices;

namespace TestSpMikeCtrl {
    public static class WinApi {
        /// <summary>
        /// Scrolls vertically.
        /// </summary>
        public const int WM_VSCROLL = 0x0115;

        /// <summary>
        /// Scrolls to bottom.
        /// </summary>
        public const int SB_BOTTOM = 7;

        /// <summary>
        /// Windows API Message Sender
        /// </summary>
        /// <param name="hWnd">Pointer to handle of window to be sent a message</param>
        /// <param name="wMsg">Code of message to send</param>
        /// <param name="wParam">Window Parameter</param>
        /// <param name="lParam">Window Parameter</param>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);
    }
}
