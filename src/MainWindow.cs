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

namespace LorneTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs here because the window handle exists only from this point; earlier,
        /// WindowInteropHelper.Handle would be zero.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            try {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                string iconPath = Path.Combine(Path.GetTempPath(), "pelritra_icon.ico");
                try {
                    byte[] data = Convert.FromBase64String(RH.BranedexLogo);
                    File.WriteAllBytes(iconPath, data);
                } catch { }
                
                // Checked even if the write failed, so a file left at this path earlier is still
                // used; without any file, no icon is set.
                if (File.Exists(iconPath)) {
                    using (Icon large = new Icon(iconPath, 256, 256)) {
                        SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_BIG, large.Handle);
                    }
                    using (Icon small = new Icon(iconPath, 32, 32)) {
                        SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_SMALL, small.Handle);
                    }
                    try { 
                        this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(iconPath)); 
                    } catch { }
                }
            } catch { }
        }
    }
}
