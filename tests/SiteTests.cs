using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Tropa.Stubs;
using Xunit;

namespace Tropa.Tests {
    public class SiteTests {
        static X509Certificate2 Cert(string issuer, string subject, params string[] altNames) {
            X509Certificate2 ca;
            return WebServer.MakeCert(issuer, subject, altNames, out ca);
        }

        [Fact]
        public void AddStoresTheHostInOrderAndRejectsBadOrRepeatedNames() {
            using (var w = new Window()) {
                File.WriteAllText(Core.ListPath, "vtb.ru\nalfabank.ru\n");
                w.Open();
                var box = w.Get<TextBox>("tAdd");
                box.Text = "https://www.Example-Bank.ru:8443/login";
                w.Get<Btn>("bAdd").PerformClick();
                Assert.Equal(new[] { "alfabank.ru", "example-bank.ru", "vtb.ru" }, File.ReadAllLines(Core.ListPath));
                Assert.Equal(new[] { "example-bank.ru" }, w.Get<ListBox>("list").SelectedItems.Cast<string>());
                Assert.Equal("", box.Text);
                w.WaitFor(() => w.Text("lMsg") == "example-bank.ru — не удалось проверить, нет связи.");

                string before = File.ReadAllText(Core.ListPath);
                box.Text = " банк ";
                w.Get<Btn>("bAdd").PerformClick();
                Assert.Equal("«банк» — не похоже на адрес сайта.", w.Text("lMsg"));
                box.Text = "www.vtb.ru";
                w.Get<Btn>("bAdd").PerformClick();
                Assert.Equal("vtb.ru — уже в списке.", w.Text("lMsg"));
                Assert.Equal(before, File.ReadAllText(Core.ListPath));
            }
        }

        [Fact]
        public void DeleteRemovesTheSelectedRows() {
            using (var w = new Window()) {
                File.WriteAllText(Core.ListPath, "a.ru\nb.ru\nc.ru\n");
                w.Open();
                var list = w.Get<ListBox>("list");
                w.Get<Btn>("bDel").PerformClick();
                Assert.Equal("Сначала выберите сайт в списке.", w.Text("lMsg"));
                list.SetSelected(0, true);
                list.SetSelected(2, true);
                w.Get<Btn>("bDel").PerformClick();
                Assert.Equal(new[] { "b.ru" }, list.Items.Cast<string>());
                Assert.Equal(new[] { "b.ru" }, File.ReadAllLines(Core.ListPath));
                Assert.Equal("Удалено: 2. Нажмите «Применить».", w.Text("lMsg"));
            }
        }

        [Fact]
        public void ProbeTellsTheIssuerAndReadsTheNames() {
            var listener = WebServer.Serve(Cert("Russian Trusted Sub CA", "gu-st.ru", "gu-st.ru", "lk.gu-st.ru"), null);
            var p = Core.ProbeHost("gu-st.ru");
            listener.Stop();
            Assert.Equal(Core.Probe.Mincifry, p.Kind);
            Assert.Equal(new[] { "gu-st.ru", "lk.gu-st.ru" }, p.Names);

            listener = WebServer.Serve(Cert("Ordinary CA", "gu-st.ru", "gu-st.ru"), null);
            p = Core.ProbeHost("gu-st.ru");
            listener.Stop();
            Assert.Equal(Core.Probe.Other, p.Kind);

            Assert.Equal(Core.Probe.Unreachable, Core.ProbeHost("gu-st.ru").Kind);
        }

        [Fact]
        public void RecheckAddsTheNamesTheListDoesNotCover() {
            var listener = WebServer.Serve(Cert("Russian Trusted Sub CA", "gu-st.ru",
                "gu-st.ru", "*.gosuslugi.ru", "esia.gosuslugi.ru", "newbank-online.ru", "*.newbank2.ru"), null);
            try {
                using (var w = new Window()) {
                    File.WriteAllText(Core.ListPath, "gosuslugi.ru\ngu-st.ru\n");
                    w.Open();
                    var list = w.Get<ListBox>("list");
                    list.SetSelected(1, true);
                    typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list, new object[] { EventArgs.Empty });
                    w.WaitFor(() => !w.Text("lMsg").Contains("смотрю"));
                    Assert.Equal("gu-st.ru: в сертификате есть и newbank2.ru, newbank-online.ru — добавил, иначе не сработает.", w.Text("lMsg"));
                    var all = new[] { "gosuslugi.ru", "gu-st.ru", "newbank-online.ru", "newbank2.ru" };
                    Assert.Equal(all, list.Items.Cast<string>());
                    Assert.Equal(all, File.ReadAllLines(Core.ListPath));
                }
            } finally {
                listener.Stop();
            }
        }

        [Fact]
        public void CertNamesTakesDnsNamesElseTheSubject() {
            Assert.Equal(new[] { "bank.ru", "*.bank.ru", "online.bank.ru" },
                Core.CertNames(Cert("CA", "bank.ru", "bank.ru", "*.bank.ru", "127.0.0.1", "Online.Bank.ru", "bank.ru")));
            Assert.Equal(new[] { "bank.ru" }, Core.CertNames(Cert("CA", "bank.ru")));
        }

        [Fact]
        public void CoveredMatchesTheDomainAndItsSubdomainsOnly() {
            var allowed = new List<string> { "sber.ru", "vtb.ru" };
            Assert.True(Core.Covered("*.vtb.ru", allowed));
            Assert.True(Core.Covered("online.vtb.ru", allowed));
            Assert.True(Core.Covered("vtb.ru", allowed));
            Assert.False(Core.Covered("notvtb.ru", allowed));
        }

        [Fact]
        public void DownloadRefusesAnotherCertificateAndKeepsTheFile() {
            using (var w = new Window()) {
                byte[] kept = Cert("CA", "old.ru").RawData;
                File.WriteAllBytes(Core.CertPath, kept);
                w.Open();
                var msg = w.Get<Control>("lMsg");
                X509Certificate2 ca;
                var listener = WebServer.Serve(WebServer.MakeCert("Test CA", "gu-st.ru", new[] { "gu-st.ru" }, out ca), ca.RawData);
                // The stand-in's CA is trusted for this test alone.
                ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
                try {
                    w.Get<Btn>("bCert").PerformClick();
                    w.WaitFor(() => w.Get<Btn>("bCert").Enabled);
                    Assert.Equal("Отпечаток не совпал — файл отклонён.", msg.Text);
                } finally {
                    ServicePointManager.ServerCertificateValidationCallback = null;
                    listener.Stop();
                }
                Assert.Equal(kept, File.ReadAllBytes(Core.CertPath));
                Assert.Equal("Сертификат не принят", w.Text("lCertT"));

                w.Get<Btn>("bCert").PerformClick();
                w.WaitFor(() => w.Get<Btn>("bCert").Enabled);
                Assert.StartsWith("Не удалось скачать: ", msg.Text);
            }
        }
    }
}
