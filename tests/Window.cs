using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        readonly List<Process> running = new List<Process>();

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

        /// <summary>
        /// Installs a browser the way Browser.Path finds it: an empty executable under the user's
        /// local application data.
        /// </summary>
        public void Install(string relativePath) {
            string p = Path.Combine(Local, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, "");
        }

        /// <summary>
        /// A process named name, as a running browser shows to Process.GetProcessesByName.
        /// </summary>
        public void Run(string name) {
            string exe = Path.Combine(Local, name);
            File.Copy("/bin/sleep", exe);
            running.Add(Process.Start(exe, "60"));
            Thread.Sleep(200);
        }

        public void Refresh() {
            typeof(MainForm).GetMethod("RefreshView", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null);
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
            foreach (var p in running) p.Kill();
        }
    }
}
