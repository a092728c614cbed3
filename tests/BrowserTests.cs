using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Tropa.Stubs;
using Xunit;

namespace Tropa.Tests {
    public class BrowserTests {
        const string Chrome = "Google/Chrome/Application/chrome.exe", Edge = "Microsoft/Edge/Application/msedge.exe";

        static X509Certificate2 AnyCert() {
            X509Certificate2 ca;
            return WebServer.MakeCert("Test CA", "test.ru", new string[0], out ca);
        }

        static string Value(string key, string name) {
            using (var k = Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : (string)k.GetValue(name);
        }

        [Fact]
        public void ApplyWritesPolicyForEachInstalledBrowser() {
            using (var w = new Window()) {
                w.Install(Chrome);
                w.Install(Edge);
                var cert = AnyCert();
                Core.Apply(cert, new List<string> { "sber.ru", "vtb.ru" }, Core.Installed());
                foreach (var b in Core.Installed()) {
                    Assert.Equal(new[] { "sber.ru", "vtb.ru" }, Core.AppliedDomains(b.Key));
                    Assert.Contains(Convert.ToBase64String(cert.RawData), Value(b.Key, Core.ValueName));
                }
                Assert.Equal(new[] { "Chrome", "Edge" }, Core.Configured().Select(b => b.Name));
                Assert.Null(Value(@"SOFTWARE\Policies\Vivaldi", Core.ValueName));
                w.Open();
                Assert.Equal("Включено", w.Text("lState"));
                Assert.Equal("2 сайта  ·  Chrome, Edge", w.Text("lStateSub"));
            }
        }

        [Fact]
        public void DisableRemovesTheValueEverywhereAndKeepsTheRest() {
            using (var w = new Window()) {
                w.Install(Chrome);
                Core.Apply(AnyCert(), new List<string> { "sber.ru" }, Core.Installed());
                const string opera = @"SOFTWARE\Policies\Opera Software\Opera", chrome = @"SOFTWARE\Policies\Google\Chrome";
                using (var k = Registry.CurrentUser.CreateSubKey(opera)) k.SetValue(Core.ValueName, "[]");
                using (var k = Registry.CurrentUser.CreateSubKey(chrome)) k.SetValue("HomepageLocation", "https://sber.ru");
                w.Open();
                Assert.Equal("Включено", w.Text("lState"));
                w.Get<Btn>("bOff").PerformClick();
                Assert.Null(Value(opera, Core.ValueName));
                Assert.Null(Value(chrome, Core.ValueName));
                Assert.Equal("https://sber.ru", Value(chrome, "HomepageLocation"));
                Assert.NotNull(Registry.CurrentUser.OpenSubKey(opera));
                Assert.Equal("Выключено", w.Text("lState"));
                Assert.Equal("Доверие отключено во всех браузерах.", w.Text("lMsg"));
                Assert.False(w.Get<Btn>("bOff").Visible);
            }
        }

        [Fact]
        public void StatusNamesBrowsersAndHintsInOrder() {
            using (var w = new Window()) {
                w.Open();
                Assert.Equal("браузеры не найдены", w.Text("lStateSub"));
                Assert.Equal("", w.Text("lHint"));

                w.Install("Opera/opera.exe");
                w.Install(Chrome);
                w.Refresh();
                Assert.Equal("найдены: Chrome", w.Text("lStateSub"));
                Assert.Equal("Opera: эту настройку не поддерживает", w.Text("lHint"));

                w.Run("chrome");
                Core.Apply(AnyCert(), Core.LoadDomains(), Core.Installed());
                w.Refresh();
                Assert.Equal("Chrome запущен — закройте и откройте заново", w.Text("lHint"));

                Core.Apply(AnyCert(), new List<string> { "sber.ru" }, Core.Installed());
                w.Refresh();
                Assert.Equal("список изменён — нажмите «Применить»", w.Text("lHint"));
            }
        }

        [Fact]
        public void InstalledAndRunningFollowTheFiles() {
            using (var w = new Window()) {
                w.Install(Chrome);
                w.Install("Programs/Chromium/Application/chrome.exe");
                w.Install(Edge);
                File.Delete(Path.Combine(w.Local, Edge));
                Assert.Equal(new[] { "Chrome", "Chromium" }, Core.Installed().Select(b => b.Name));
                Assert.Equal(Path.Combine(w.Local, @"Google\Chrome\Application\chrome.exe"), Core.Browsers[0].Path);
                Assert.Null(Core.Browsers[1].Path);
                Assert.Empty(Core.RunningBrowsers());
                w.Run("chrome");
                Assert.Equal(new[] { "Chrome", "Chromium" }, Core.RunningBrowsers());
            }
        }
    }
}
