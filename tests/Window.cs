using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tropa.Tests {
    /// <summary>
    /// One test's world: a fresh LocalApplicationData (XDG_DATA_HOME under Mono), no policies in
    /// HKCU, and the window started as Program.Main starts it.
    /// </summary>
    class Window : IDisposable {
        public readonly string Local;
        public MainForm Form;

        public Window() {
            Local = Path.Combine(Path.GetTempPath(), "tropa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Local);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Local);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Policies", false);
        }

        public MainForm Open() {
            Theme.MeasureDpi();
            Card.Inset = Theme.Scale(8);
            Theme.LoadFonts(Core.DataDir);
            Form = new MainForm();
            Form.Show();
            Application.DoEvents();
            return Form;
        }

        public T Get<T>(string field) {
            return (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        public string Text(string label) {
            return Get<Control>(label).Text;
        }

        /// <summary>
        /// Runs the window's message loop until the condition holds, so work queued by
        /// BeginInvoke gets done.
        /// </summary>
        public void WaitFor(Func<bool> done) {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!done()) {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public void Dispose() {
            if (Form != null) Form.Dispose();
        }
    }
}
