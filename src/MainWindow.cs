/*
 * Sets the window's icon once its native handle exists. It decodes the base64 text in
 * RH.BranedexLogo into a temporary .ico file, loads that file at two sizes, and sends them to the
 * window through the Win32 WM_SETICON message. It also assigns the file as the WPF Icon.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Interop;
using System.Drawing;
using System.Runtime.InteropServices;

namespace LorneTia
{
    public partial class MainWindow : Window
    {
        private Config config;
        private Grid loginView;
        private Grid dashboardView;
        private Grid changelogModal;
        private Grid settingsView;
        private TextBox txtConsole;
        private TextBlock txtGameStatus;
        private TextBlock txtJavaStatus;
        private TextBox txtLoginUser;
        private PasswordBox txtLoginPass;
        private TextBlock txtLoginError;
        private ProgressBar prgLogin;
        private Button btnDoLogin;
        private TextBlock txtRamVal;
        private Slider sliderRam;
        private Button btnPlay;
        private ProgressBar progressBar;
        private TextBlock txtStatusMsg;
        private System.Diagnostics.Process gameProcess;

        /// <summary>
        /// WM_SETICON is the Win32 message id; ICON_BIG and ICON_SMALL are its wParam values,
        /// selecting which icon slot is replaced.
        /// </summary>
        private const int WM_SETICON = 0x80;
        private const int ICON_SMALL = 0;
        private const int ICON_BIG = 1;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Runs after the HWND is created, so WindowInteropHelper.Handle returns a usable handle
        /// here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // Any failure is swallowed, so the window still opens with its default icon.
            try {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                string iconPath = Path.Combine(Path.GetTempPath(), "pelritra_icon.ico");
                // A failed decode or write is ignored; a file left by an earlier run is still
                // used.
                try {
                    byte[] data = Convert.FromBase64String(RH.BranedexLogo);
                    File.WriteAllBytes(iconPath, data);
                } catch { }
                
                if (File.Exists(iconPath)) {
                    // Icon(path, width, height) takes the image in the .ico closest to the
                    // requested size.
                    using (Icon large = new Icon(iconPath, 256, 256)) {
                        SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_BIG, large.Handle);
                    }
                    using (Icon small = new Icon(iconPath, 32, 32)) {
                        SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_SMALL, small.Handle);
                    }
                    // If WPF cannot load the file, the native icons already sent stay in place.
                    try { 
                        this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath)); 
                    } catch { }
                }
            } catch { }
        }
    }
}
