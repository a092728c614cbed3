// Stand-in for the web servers Tropa reaches (the bank sites, gu-st.ru), which this machine can't
// reach: a TLS server on 127.0.0.1:443. At its start it makes a CA, whose name holds "Russian
// Trusted" or not, and a certificate from it for the names it is given; it answers a GET of the
// certificate's path on gu-st.ru with the file it is given.
//
//     mono WebServer.exe [--ordinary] [--file FILE] NAME...
//
// The CA is written to ca.pem in the working folder, for cert-sync --user to trust.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Tropa.Stubs {
    public static class WebServer {
        public const string FilePath = "/content/Other/doc/russian_trusted_root_ca.cer";
        static readonly SecureRandom random = new SecureRandom();

        static void Main(string[] args) {
            bool ordinary = args.Contains("--ordinary");
            int f = Array.IndexOf(args, "--file");
            byte[] file = f >= 0 ? File.ReadAllBytes(args[f + 1]) : null;
            string[] names = args.Where((a, i) => !a.StartsWith("--") && (f < 0 || i != f + 1)).ToArray();
            X509Certificate2 ca;
            X509Certificate2 leaf = MakeCert(ordinary ? "Ordinary Test CA" : "Russian Trusted Sub CA (stand-in)", names[0], names, out ca);
            File.WriteAllText("ca.pem", "-----BEGIN CERTIFICATE-----\n"
                + Convert.ToBase64String(ca.RawData, Base64FormattingOptions.InsertLineBreaks).Replace("\r", "") + "\n-----END CERTIFICATE-----\n");
            Serve(leaf, file);
            Console.WriteLine("serving 127.0.0.1:443 as " + string.Join(", ", names) + ", issued by " + ca.Subject + "; CA in ca.pem");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// A certificate with its private key for subject, issued by a new CA named issuer, with
        /// altNames (host names, or IP addresses) in its SubjectAltName when there are any.
        /// </summary>
        public static X509Certificate2 MakeCert(string issuer, string subject, IList<string> altNames, out X509Certificate2 ca) {
            AsymmetricCipherKeyPair caKey = NewKey(), key = NewKey();
            var caName = new X509Name("CN=" + issuer);
            var g = Generator(caName, caName, caKey);
            g.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            var caCert = g.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey.Private));
            ca = new X509Certificate2(caCert.GetEncoded());

            g = Generator(caName, new X509Name("CN=" + subject), key);
            if (altNames.Count > 0) {
                IPAddress ip;
                g.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(altNames.Select(n =>
                    IPAddress.TryParse(n, out ip) ? new GeneralName(GeneralName.IPAddress, n) : new GeneralName(GeneralName.DnsName, n)).ToArray()));
            }
            var cert = g.Generate(new Asn1SignatureFactory("SHA256WithRSA", caKey.Private));

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("key", new AsymmetricKeyEntry(key.Private), new[] { new X509CertificateEntry(cert) });
            using (var ms = new MemoryStream()) {
                store.Save(ms, "stub".ToCharArray(), random);
                return new X509Certificate2(ms.ToArray(), "stub", X509KeyStorageFlags.Exportable);
            }
        }

        static AsymmetricCipherKeyPair NewKey() {
            var kg = new RsaKeyPairGenerator();
            kg.Init(new KeyGenerationParameters(random, 2048));
            return kg.GenerateKeyPair();
        }

        static X509V3CertificateGenerator Generator(X509Name issuer, X509Name subject, AsymmetricCipherKeyPair key) {
            var g = new X509V3CertificateGenerator();
            g.SetSerialNumber(BigInteger.ProbablePrime(64, random));
            g.SetIssuerDN(issuer);
            g.SetSubjectDN(subject);
            g.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            g.SetNotAfter(DateTime.UtcNow.AddDays(30));
            g.SetPublicKey(key.Public);
            return g;
        }

        /// <summary>
        /// Listens on 127.0.0.1:443 until the returned listener is stopped, presenting cert on
        /// every connection.
        /// </summary>
        public static TcpListener Serve(X509Certificate2 cert, byte[] file) {
            var listener = new TcpListener(IPAddress.Loopback, 443);
            listener.Start();
            new Thread(delegate() {
                while (true) {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch { return; }
                    new Thread(delegate() { Answer(client, cert, file); }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Answer(TcpClient client, X509Certificate2 cert, byte[] file) {
            try {
                using (client)
                using (var ssl = new SslStream(client.GetStream())) {
                    ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                    var reader = new StreamReader(ssl, Encoding.ASCII);
                    string request = reader.ReadLine();
                    // A probe hangs up after the handshake; a download's headers are read to the end.
                    if (request == null) return;
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    bool found = file != null && request.StartsWith("GET " + FilePath + " ");
                    byte[] body = found ? file : Encoding.ASCII.GetBytes("not found");
                    byte[] head = Encoding.ASCII.GetBytes((found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                        + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head);
                    ssl.Write(body);
                }
            } catch { }
        }
    }
}
