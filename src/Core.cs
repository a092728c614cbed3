/*
 * Keeps a per-user domain list and a pinned root certificate under local app data, and writes that
 * certificate into browser policy registry values so browsers trust it only for names in the list.
 * Download fetches the certificate and saves it only when its SHA-256 matches ExpectSha, and
 * LoadCert and CertValid re-check the saved file. Apply builds one JSON value from the certificate
 * and the domains and stores it under each target's policy key in CurrentUser. AppliedDomains
 * parses that value back and Disable deletes it. ProbeHost opens a TLS connection to a host and
 * reads the served certificate's names through CertNames, and Covered tells whether a name falls
 * inside the list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Tropa
{
    /// <summary>
    /// All members are static, and state is shared only through the fixed fields and the file paths
    /// derived from DataDir.
    /// </summary>
    static class Core
    {
        public const string CertUrl = "https://gu-st.ru/content/Other/doc/russian_trusted_root_ca.cer";
        /// <summary>
        /// Lowercase hex, the same form Sha256Of returns, so plain string equality works for the
        /// pin check.
        /// </summary>
        public const string ExpectSha = "d26d2d0231b7c39f92cc738512ba54103519e4405d68b5bd703e9788ca8ecf31";
        /// <summary>
        /// Apply, AppliedDomains and Disable all read or write this one value name under each
        /// policy key.
        /// </summary>
        public const string ValueName = "CACertificatesWithConstraints";

        /// <summary>
        /// LoadDomains writes this seed list to domains.txt only when that file is missing, and
        /// from then on the file is the source of the list.
        /// </summary>
        public static readonly string[] DefaultDomains = {
            "avangard.ru",
            "sberbank.ru", "sbrf.ru", "sber.ru", "vtb.ru", "alfabank.ru",
            "psbank.ru", "gazprombank.ru", "gpb.ru", "rshb.ru", "open.ru", "sovcombank.ru",
            "mkb.ru", "rosbank.ru", "raiffeisen.ru", "uralsib.ru", "tbank.ru", "tinkoff.ru",
            "pochtabank.ru", "akbars.ru", "bspb.ru", "otpbank.ru", "rncb.ru", "domrfbank.ru",
            "zenit.ru", "absolutbank.ru", "unicreditbank.ru", "citibank.ru", "cbr.ru",
            "nspk.ru", "mironline.ru", "roskazna.gov.ru",
            "gosuslugi.ru", "nalog.gov.ru", "nalog.ru", "gu-st.ru", "mos.ru",
            "sfr.gov.ru", "pfr.gov.ru",
            "sogaz.ru", "ingos.ru", "reso.ru", "alfastrah.ru", "renins.ru", "vsk.ru",
            "moex.com", "finam.ru", "bcs.ru", "open-broker.ru"
        };

        // policy key + relative exe path
        public static readonly Browser[] Browsers = {
            new Browser("Chrome",   @"SOFTWARE\Policies\Google\Chrome",                @"Google\Chrome\Application\chrome.exe"),
            new Browser("Edge",     @"SOFTWARE\Policies\Microsoft\Edge",              @"Microsoft\Edge\Application\msedge.exe"),
            new Browser("Brave",    @"SOFTWARE\Policies\BraveSoftware\Brave",         @"BraveSoftware\Brave-Browser\Application\brave.exe"),
            new Browser("Vivaldi",  @"SOFTWARE\Policies\Vivaldi",                     @"Vivaldi\Application\vivaldi.exe"),
            new Browser("Chromium", @"SOFTWARE\Policies\Chromium",                    @"Chromium\Application\chrome.exe")
        };
        /// <summary>
        /// These entries have a null policy key, so they cannot be passed to Apply, where
        /// CreateSubKey would be called with null.
        /// </summary>
        public static readonly Browser[] PolicyBlind = {
            new Browser("Opera",    null, @"Opera\opera.exe"),
            new Browser("Opera GX", null, @"Opera GX\opera.exe"),
            new Browser("Firefox",  null, @"Mozilla Firefox\firefox.exe")
        };
        /// <summary>
        /// Disable clears these keys in addition to the Browsers keys, and the child key is listed
        /// before its parent.
        /// </summary>
        static readonly string[] ExtraCleanup = {
            @"SOFTWARE\Policies\Opera Software\Opera",
            @"SOFTWARE\Policies\Opera Software"
        };

        // True only if an identical copy is in LocalMachine or CurrentUser Root store → trust is real
        public static bool InWindowsStore(X509Certificate2 cert)
        {
            if (cert == null) return false;
            // The comparison is by thumbprint only, so identical content in either store counts,
            // and LocalMachine is checked first.
            foreach (StoreLocation loc in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                X509Store st = new X509Store(StoreName.Root, loc);
                try
                {
                    // A store that fails to open is skipped by the empty catch, and the next
                    // location is tried.
                    st.Open(OpenFlags.ReadOnly);
                    if (st.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0)
                        return true;
                }
                catch { }
                finally { try { st.Close(); } catch { } }
            }
            return false;
        }

        // ---------- storage ----------
        public static string DataDir
        {
            get
            {
                // The directory is created on every read, so CertPath and ListPath can be written
                // without a check; CreateDirectory does nothing if the folder exists.
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tropa");
                Directory.CreateDirectory(d);
                return d;
            }
        }
        public static string CertPath { get { return Path.Combine(DataDir, "russian_trusted_root_ca.cer"); } }
        public static string ListPath { get { return Path.Combine(DataDir, "domains.txt"); } }

        public static void MigrateFromZamok()
        {
            try
            {
                // Files are copied from the older Zamok folder only when they are missing in
                // DataDir, so existing data is never overwritten, and any IO error is swallowed.
                string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zamok");
                if (!Directory.Exists(old)) return;
                foreach (string f in new[] { "domains.txt", "russian_trusted_root_ca.cer" })
                {
                    string src = Path.Combine(old, f), dst = Path.Combine(DataDir, f);
                    if (File.Exists(src) && !File.Exists(dst)) File.Copy(src, dst);
                }
            }
            catch { }
        }

        public static List<string> LoadDomains()
        {
            // A missing list file is first created from DefaultDomains, so the read below always
            // finds a file.
            if (!File.Exists(ListPath)) SaveDomains(DefaultDomains.ToList());
            List<string> r = new List<string>();
            foreach (string line in File.ReadAllLines(ListPath, Encoding.UTF8))
            {
                string d = Normalize(line);
                // Blank lines, '#' lines and entries that fail IsValid are dropped, and duplicates
                // found after normalizing keep the position of their first occurrence.
                if (d.Length > 0 && IsValid(d) && !r.Contains(d)) r.Add(d);
            }
            return r;
        }
        public static void SaveDomains(List<string> d)
        {
            // The file is UTF-8 without a BOM, one domain per line with a trailing newline, so an
            // empty list writes a single newline.
            File.WriteAllText(ListPath, string.Join(Environment.NewLine, d) + Environment.NewLine, new UTF8Encoding(false));
        }

        public static string Normalize(string s)
        {
            if (s == null) return "";
            s = s.Trim().ToLowerInvariant();
            if (s.StartsWith("#")) return "";
            s = Regex.Replace(s, @"^[a-z]+://", "");
            s = Regex.Replace(s, @"^www\.", "");
            // Cutting at the first path, query, port or whitespace character leaves only the host,
            // and the scheme must be removed before this so that its ':' does not cut everything.
            int cut = s.IndexOfAny(new char[] { '/', '?', ':', ' ', '\t' });
            if (cut >= 0) s = s.Substring(0, cut);
            return s.Trim();
        }
        public static bool IsValid(string s)
        {
            // At least two labels are needed, and each label starts and ends with a letter or
            // digit and may hold hyphens inside. "a-b.ru" passes, while "localhost" and "-a.ru"
            // fail. Only lowercase matches, so input should go through Normalize first.
            return Regex.IsMatch(s, @"^[a-z0-9]([a-z0-9\-]*[a-z0-9])?(\.[a-z0-9]([a-z0-9\-]*[a-z0-9])?)+$");
        }

        // ---------- certificate ----------
        public static string Sha256Of(byte[] d)
        {
            // Returns 64 lowercase hex characters for any input.
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(d).Select(b => b.ToString("x2")));
        }

        public static X509Certificate2 LoadCert()
        {
            if (!File.Exists(CertPath)) return null;
            // A missing or unparsable file gives null, and CertValid then reports false.
            try { return new X509Certificate2(CertPath); } catch { return null; }
        }
        public static bool CertValid(X509Certificate2 c)
        {
            // The certificate passes only when its DER bytes hash to the pin and NotAfter is still
            // later than the local clock.
            return c != null && Sha256Of(c.RawData) == ExpectSha && c.NotAfter > DateTime.Now;
        }

        /// <summary>
        /// Returns null on success or a user-facing message on a pin mismatch, while network and
        /// certificate parse errors are thrown to the caller.
        /// </summary>
        public static string Download()
        {
            // This setting is process-wide, so it also affects other requests made through
            // ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
            byte[] data;
            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "Tropa/1.0");
                data = wc.DownloadData(CertUrl);
            }
            // Parsing first means a response that is not a certificate throws before anything is
            // written, and the hash covers RawData, the DER encoding.
            X509Certificate2 c = new X509Certificate2(data);
            if (Sha256Of(c.RawData) != ExpectSha)
                return "Отпечаток не совпал — файл отклонён.";
            // The downloaded bytes are saved unchanged and only after the pin matched.
            File.WriteAllBytes(CertPath, data);
            return null;
        }

        // ---------- policy read ----------
        public static List<string> AppliedDomains(string key)
        {
            List<string> r = new List<string>();
            string raw;
            // A missing key, a missing value or a value that is not a string all give an empty
            // list.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
                raw = k == null ? null : k.GetValue(ValueName) as string;
            if (string.IsNullOrEmpty(raw)) return r;
            // A regex is used instead of a JSON parser: it takes the first permitted_dns_names
            // array up to the first ']' and collects each quoted string inside it.
            Match m = Regex.Match(raw, "\"permitted_dns_names\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
            if (!m.Success) return r;
            foreach (Match x in Regex.Matches(m.Groups[1].Value, "\"([^\"]+)\""))
                r.Add(x.Groups[1].Value);
            return r;
        }

        public static List<Browser> Configured()
        {
            // A browser counts as configured only when its stored value lists at least one domain.
            return Browsers.Where(b => AppliedDomains(b.Key).Count > 0).ToList();
        }
        public static List<Browser> Installed()
        {
            return Browsers.Where(b => b.Path != null).ToList();
        }

        // ---------- apply / disable ----------
        public static void Apply(X509Certificate2 cert, List<string> domains, List<Browser> targets)
        {
            StringBuilder sb = new StringBuilder();
            // Builds a one-element JSON array with the Base64 DER certificate and its constraints,
            // so domains a.ru and b.ru end in "permitted_dns_names":["a.ru","b.ru"]}}].
            sb.Append("[{\"certificate\":\"").Append(Convert.ToBase64String(cert.RawData));
            sb.Append("\",\"constraints\":{\"permitted_dns_names\":[");
            for (int i = 0; i < domains.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(domains[i]).Append('"');
            }
            sb.Append("]}}]");
            string value = sb.ToString();
            foreach (Browser b in targets)
            {
                // Every target gets the same string, and CreateSubKey opens or creates the key. An
                // exception on one target leaves the remaining targets unwritten.
                RegistryKey rk = Registry.CurrentUser.CreateSubKey(b.Key);
                try { rk.SetValue(ValueName, value, RegistryValueKind.String); }
                finally { if (rk != null) rk.Dispose(); }
            }
        }

        public static void Disable()
        {
            // Each key has its own try block, so one failure does not stop the rest, and only the
            // value is removed while the keys themselves remain.
            foreach (string key in Browsers.Select(b => b.Key).Concat(ExtraCleanup))
            {
                try
                {
                    RegistryKey rk = Registry.CurrentUser.OpenSubKey(key, true);
                    // The GetValue check keeps DeleteValue from throwing when the value is absent.
                    try { if (rk != null && rk.GetValue(ValueName) != null) rk.DeleteValue(ValueName); }
                    finally { if (rk != null) rk.Dispose(); }
                }
                catch { }
            }
        }

        public static List<string> RunningBrowsers()
        {
            List<string> run = new List<string>();
            foreach (Browser b in Installed())
            {
                // GetProcessesByName expects the process name without the ".exe" extension.
                string proc = Path.GetFileNameWithoutExtension(b.ExecutableName);
                try { if (Process.GetProcessesByName(proc).Length > 0) run.Add(b.Name); }
                catch { }
            }
            return run.Distinct().ToList();
        }

        // ---------- SAN ----------
        public static List<string> CertNames(X509Certificate2 cert)
        {
            List<string> r = new List<string>();
            try
            {
                foreach (X509Extension ext in cert.Extensions)
                {
                    // The subjectAltName DER is walked by hand: an outer SEQUENCE (0x30), then
                    // tagged GeneralName entries, of which only dNSName (context tag 0x82) is
                    // kept.
                    if (ext.Oid.Value != "2.5.29.17") continue;
                    byte[] d = ext.RawData;
                    int i = 0;
                    if (i >= d.Length || d[i++] != 0x30) continue;
                    // end is clamped to the buffer length, and a -1 from ReadLen makes end smaller
                    // than i, so the loop is skipped.
                    int total = ReadLen(d, ref i), end = Math.Min(d.Length, i + total);
                    while (i < end)
                    {
                        int tag = d[i++], len = ReadLen(d, ref i);
                        // A bad length stops the scan of this extension, and the names already
                        // collected are kept.
                        if (len < 0 || i + len > d.Length) break;
                        if (tag == 0x82) r.Add(Encoding.ASCII.GetString(d, i, len).Trim().ToLowerInvariant());
                        i += len;
                    }
                }
                // Falls back to the DNS name from the subject only when no SAN names were found.
                if (r.Count == 0)
                {
                    string cn = cert.GetNameInfo(X509NameType.DnsName, false);
                    if (!string.IsNullOrEmpty(cn)) r.Add(cn.ToLowerInvariant());
                }
            }
            catch { }
            // After an exception, whatever was gathered so far is returned, with duplicates
            // removed.
            return r.Distinct().ToList();
        }

        /// <summary>
        /// Reads a DER length at i and moves i past it. A byte below 0x80 is the length itself.
        /// Otherwise its low 7 bits count the big-endian bytes that follow, so 0x82 0x01 0x2C gives
        /// 300. Zero, more than four, or truncated length bytes give -1.
        /// </summary>
        static int ReadLen(byte[] d, ref int i)
        {
            if (i >= d.Length) return -1;
            int b = d[i++];
            if (b < 0x80) return b;
            int n = b & 0x7F, v = 0;
            if (n == 0 || n > 4 || i + n > d.Length) return -1;
            while (n-- > 0) v = (v << 8) | d[i++];
            return v;
        }

        public static bool Covered(string name, List<string> allowed)
        {
            // The wildcard prefix is stripped, so "*.x.ru" is checked as "x.ru". A match must be
            // exact or come after a dot: "a.x.ru" is covered by "x.ru", but "bx.ru" is not.
            string stripped = name.TrimStart('*').TrimStart('.');
            foreach (string dom in allowed)
                if (stripped == dom || stripped.EndsWith("." + dom, StringComparison.Ordinal)) return true;
            return false;
        }

        // ---------- probe ----------
        public enum Probe { Mincifry, Other, Unreachable }

        public class ProbeInfo
        {
            /// <summary>
            /// The defaults stay in place when no attempt produces a certificate.
            /// </summary>
            public Probe Kind = Probe.Unreachable;
            public List<string> Names = new List<string>();
        }

        public static ProbeInfo ProbeHost(string host)
        {
            ProbeInfo info = new ProbeInfo();
            // SslProtocols.None lets the system choose the protocol, and Tls12 is tried only if
            // the first handshake throws.
            SslProtocols[] tries = { SslProtocols.None, SslProtocols.Tls12 };
            string[] targets = { "www." + host, host };
            foreach (string target in targets)
            {
                foreach (SslProtocols proto in tries)
                {
                    try
                    {
                        using (TcpClient tc = new TcpClient())
                        {
                            var ar = tc.BeginConnect(target, 443, null, null);
                            // The connect waits at most five seconds, and on timeout the break
                            // leaves the protocol loop and moves to the next target name.
                            if (!ar.AsyncWaitHandle.WaitOne(5000)) break;
                            tc.EndConnect(ar);
                            X509Certificate2 leaf = null;
                            using (NetworkStream ns = tc.GetStream())
                            using (SslStream ssl = new SslStream(ns, false, (s, c, ch, e) =>
                            {
                                // The callback accepts every certificate so the handshake
                                // completes and the leaf is captured even when it does not chain
                                // to a locally trusted root.
                                if (c != null) leaf = new X509Certificate2(c);
                                return true;
                            }))
                            {
                                ssl.AuthenticateAsClient(target, null, proto, false);
                            }
                            // If no certificate was captured, the next protocol is tried.
                            if (leaf == null) continue;
                            info.Names = CertNames(leaf);
                            // Kind is Mincifry when the issuer contains the fixed marker text
                            // (case-insensitive), and Other for any other issuer.
                            info.Kind = leaf.Issuer.IndexOf("Russian Trusted", StringComparison.OrdinalIgnoreCase) >= 0
                                ? Probe.Mincifry : Probe.Other;
                        }
                        // Reached only after a completed handshake, and it ends the protocol
                        // attempts for this target.
                        break;
                    }
                    catch { }
                }
                if (info.Kind != Probe.Unreachable || info.Names.Count > 0) break;
            }
            return info;
        }
    }
}
