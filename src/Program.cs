/*
 * Prepares the process, then opens MainForm: TLS 1.2 and 1.3 are allowed for web requests, and
 * DPI, the card inset and fonts are set first because the form's layout reads them.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace Tropa {
    static class Program {
        [STAThread]
        static void Main() {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Theme.MeasureDpi();
            Card.Inset = Theme.Scale(8);
            Theme.LoadFonts(Core.DataDir);
            Application.Run(new MainForm());
        }
    }
}
