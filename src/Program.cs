/*
 * Starts the launcher with TLS 1.2 for network connections. With --render-preview and an output
 * path, it instead draws a preview-mode window to an image file and exits.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Revival {
    public static class Program {
        [STAThread]
        public static void Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            if (args.Length == 2 && args[0] == "--render-preview")
                using (MainForm f = new MainForm(true)) { f.Show(); Application.DoEvents(); using (Bitmap b = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height)); b.Save(args[1]); } return; }
            Application.Run(new MainForm(false));
        }
    }
}
