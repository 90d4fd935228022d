/*
 * Brings a form to the front and returns true only if it already was the foreground window, or
 * false after trying. It shows and restores the form, activates it, then calls
 * SetForegroundWindow, which Windows may refuse unless the process took part in the latest input.
 */
namespace SolutionsFrameworkService.ELRITRA.Utils
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    class WindowForeground
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

        private const int VK_LCONTROL = 162;
        private const int EXTENDEDKEY = 1;
        private const int KEYUP = 2;

        public static bool BringToFront(Form winForm)
        {
            if (GetForegroundWindow() == winForm.Handle)
            {
                return true;
            }
            winForm.Show();
            if (winForm.WindowState == FormWindowState.Minimized)
                winForm.WindowState = FormWindowState.Normal;
            winForm.Focus();
            winForm.Activate();

            // A synthetic left-Control press and release counts as that input before the
            // foreground request.
            keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY, 0);
            keybd_event(VK_LCONTROL, 0x45, EXTENDEDKEY | KEYUP, 0);

            SetForegroundWindow(winForm.Handle);
            return false;
        }
    }
}
