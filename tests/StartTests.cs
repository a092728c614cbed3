using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tropa.Tests {
    public class StartTests {
        [Fact]
        public void FirstRunWritesDefaultsAndShowsThemOff() {
            using (var w = new Window()) {
                w.Open();
                Assert.Equal(Core.DefaultDomains, File.ReadAllLines(Core.ListPath));
                Assert.Equal(Core.DefaultDomains, w.Get<ListBox>("list").Items.Cast<string>());
                Assert.Equal("49 сайтов", w.Text("lCount"));
                Assert.Equal("Выключено", w.Text("lState"));
                Assert.Equal("Сертификат не скачан", w.Text("lCertT"));
                Assert.False(w.Get<Control>("bApply").Enabled);
            }
        }

        [Fact]
        public void HandEditedListIsNormalisedAndDeduplicated() {
            using (var w = new Window()) {
                File.WriteAllLines(Core.ListPath, new[] {
                    "https://www.Sber.ru/path?x=1", "# банки", "vtb.ru:443", "не сайт", "localhost", "-bad.ru", "", "www.vtb.ru", "sber.ru"
                });
                Assert.Equal(new[] { "sber.ru", "vtb.ru" }, Core.LoadDomains());
            }
        }

        [Fact]
        public void OldFolderIsCarriedOverWithoutOverwriting() {
            using (var w = new Window()) {
                string old = Path.Combine(w.Local, "Zamok");
                Directory.CreateDirectory(old);
                File.WriteAllText(Path.Combine(old, "domains.txt"), "old.ru\n");
                File.WriteAllBytes(Path.Combine(old, "russian_trusted_root_ca.cer"), new byte[] { 1, 2, 3 });
                File.WriteAllText(Core.ListPath, "mine.ru\n");
                w.Open();
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Core.CertPath));
                Assert.Equal("mine.ru\n", File.ReadAllText(Core.ListPath));
                Assert.Equal(new[] { "mine.ru" }, w.Get<ListBox>("list").Items.Cast<string>());
            }
        }
    }
}
