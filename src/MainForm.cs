/*
 * Builds the single window that shows whether browser trust is switched on, the state of the
 * downloaded root certificate and the editable list of trusted sites, and hands each action to
 * Core. The constructor lays out three cards and an apply button from scaled offsets and sizes the
 * list to fit the screen. The Load handler reads the domain list before the first RefreshView. The
 * domains list is the shared state: DoAdd, DoDelete and ProbeAsync change it, save it with
 * Core.SaveDomains and then call RefreshView, which rebuilds the labels, the list box and the
 * button states from Core. Downloads and host probes run on background threads and return to the
 * UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace Tropa {
    class MainForm : Form {
        /// <summary>
        /// Edit-control message that sets grey placeholder text in a text box; it is sent from the
        /// Load handler because it needs tAdd's window handle.
        /// </summary>
        const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// Declared with CharSet.Unicode so the Cyrillic placeholder string is passed as UTF-16 to
        /// the wide version of the call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, string l);

        /// <summary>
        /// Client width in scaled pixels; M is the outer margin that cards, the title and the
        /// footer start from.
        /// </summary>
        readonly int W = Theme.Scale(560);
        readonly int M = Theme.Scale(24);
        readonly int CW;                 // ширина рабочей области
        readonly int P;                  // карточный инсет, = 8*scale

        Dot dot;
        PaintedLabel lState, lStateSub, lHint;
        PaintedLabel lCertT, lCertSub, lCertOk;
        PaintedLabel lCount, lMsg, lFoot;
        Btn bOff, bCert, bAdd, bDel, bFolder, bApply;
        TextBox tAdd;
        ListBox list;

        List<string> domains;
        X509Certificate2 cert;

        public MainForm() {
            // At scale 1, W - 2*M = 560 - 48 = 512, so the work area sits between equal side
            // margins, and each card extends P beyond it on every side.
            CW = Theme.Scale(512);
            // Main sets Card.Inset before it constructs this form, so P is only correct if that
            // order is kept.
            P = Card.Inset;

            Text = "Тропа";
            Font = Theme.Body;
            ForeColor = Theme.PrimaryText;
            BackColor = Theme.GradientMiddle;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Provisional size; the real height is set near the end of the constructor once the
            // list height is known.
            ClientSize = new Size(W, Theme.Scale(792));
            // Every size already passes through Theme.Scale, so WinForms is told not to apply its
            // own scaling on top.
            AutoScaleMode = AutoScaleMode.None;

            // Double-buffered user painting lets OnPaintBackground draw the gradient without
            // flicker and repaint it on resize.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            // If the icon cannot be built, the window keeps its default icon.
            try { Icon = MakeIcon(); } catch { }

            // ── заголовок ──
            var title = new PaintedLabel { Text = "Тропа", Font = Theme.TitleFont, ForeColor = Theme.PrimaryText,
                                  Location = new Point(M, Theme.Scale(26)) };
            Controls.Add(title);
            // The subtitle is placed below the title using the title's PreferredHeight, so it
            // follows whatever size TitleFont has.
            Controls.Add(new PaintedLabel { Text = "Российские сертификаты в браузере", Font = Theme.Small, ForeColor = Theme.SecondaryText,
                                   Location = new Point(M + Theme.Scale(2), Theme.Scale(26) + title.PreferredHeight + Theme.Scale(2)) });

            int lineH = Theme.Body.Height + Theme.Scale(4);       // шаг строки подсказки

            // ── статус ──
            var sCard = NewCard(Theme.Scale(92), Theme.Scale(112));
            // Child coordinates start with P because NewCard moves each card up and left by P. The
            // rows in this card line up at x = P + 56 beside the dot.
            dot = new Dot { Location = new Point(P + Theme.Scale(22), P + Theme.Scale(26)), Parent = sCard };

            lState = new PaintedLabel { Font = Theme.SubtitleFont, ForeColor = Theme.PrimaryText,
                               Location = new Point(P + Theme.Scale(56), P + Theme.Scale(20)), Parent = sCard };
            lStateSub = new PaintedLabel { Font = Theme.Small, ForeColor = Theme.SecondaryText,
                                  Location = new Point(P + Theme.Scale(56), P + Theme.Scale(20) + Theme.SubtitleFont.Height + Theme.Scale(4)), Parent = sCard };
            lHint = new PaintedLabel { Font = Theme.Small, ForeColor = Theme.Warn,
                              Location = new Point(P + Theme.Scale(56), P + Theme.Scale(20) + Theme.SubtitleFont.Height + Theme.Scale(4) + lineH), Parent = sCard };

            bOff = new Btn { Text = "Отключить", Size = new Size(Theme.Scale(118), Theme.Scale(38)),
                             Location = new Point(P + CW - Theme.Scale(140), P + Theme.Scale(33)), Parent = sCard };
            // Visible only while trust is on, because RefreshView sets bOff.Visible to the same
            // flag.
            bOff.Click += delegate { Core.Disable(); RefreshView(); Msg("Доверие отключено во всех браузерах.", Theme.SecondaryText); };

            // ── сертификат ──
            int inputH = Theme.Body.Height + Theme.Scale(18);
            int smallBtnH = Theme.Body.Height + Theme.Scale(16);
            int rowH = Theme.Body.Height + Theme.Scale(8);

            // cardY is also the base for ltop, so moving this card moves the list card, the Apply
            // button and the window height with it.
            int cardY = Theme.Scale(216);
            var cCard = NewCard(cardY, Theme.Scale(112));
            lCertT = new PaintedLabel { Font = Theme.SubtitleFont, ForeColor = Theme.PrimaryText,
                               Location = new Point(P + Theme.Scale(24), P + Theme.Scale(20)), Parent = cCard };
            lCertSub = new PaintedLabel { Font = Theme.Small, ForeColor = Theme.SecondaryText,
                                 Location = new Point(P + Theme.Scale(24), P + Theme.Scale(20) + Theme.SubtitleFont.Height + Theme.Scale(4)), Parent = cCard };
            lCertOk = new PaintedLabel { Font = Theme.Small, ForeColor = Theme.SuccessColor,
                                Location = new Point(P + Theme.Scale(24), P + Theme.Scale(20) + Theme.SubtitleFont.Height + Theme.Scale(4) + lineH), Parent = cCard };

            bCert = new Btn { Text = "Скачать", Size = new Size(Theme.Scale(118), Theme.Scale(38)),
                              Location = new Point(P + CW - Theme.Scale(140), P + Theme.Scale(33)), Parent = cCard };
            bCert.Click += delegate { DoDownload(); };

            // ── список ──
            int pillW = CW - Theme.Scale(60) - Theme.Scale(118);
            int py = P + Theme.Scale(20);
            // Layout inside the list card runs top to bottom: title, input row (height inputH),
            // message line, then the list. Each offset is built from the one above.
            int fy = py + Theme.SubtitleFont.Height + Theme.Scale(14);                   // верх строки ввода
            int cy = fy + inputH + Theme.Scale(10);                            // верх строки состояния
            int ly = cy + Theme.Small.Height + Theme.Scale(8);                 // верх списка

            int ltop = cardY + Theme.Scale(124);                                 // верх карточки списка

            int btnH = Theme.BodyB.Height + Theme.Scale(26);                   // высота кнопки «Применить»

            // Bounds on how many list rows are visible at once.
            const int RowsMin = 3, RowsMax = 6;

            // Сколько строк списка помещается на экране, от RowsMin до RowsMax.
            int fixedH = ltop + (ly - P) + Theme.Scale(14) + smallBtnH + Theme.Scale(24) + Theme.Scale(18) + btnH + Theme.Scale(24);
            // Uses the primary screen's working area, minus the title bar and a 24-pixel reserve.
            int avail = Screen.PrimaryScreen.WorkingArea.Height
                        - SystemInformation.CaptionHeight - Theme.Scale(24);
            // Integer division floors the result. For example, 250 spare pixels with rowH = 28 gives
            // 8, which is clamped to 6. A negative result on a short screen is clamped up to 3.
            int rows = (avail - fixedH) / rowH;
            if (rows > RowsMax) rows = RowsMax;
            if (rows < RowsMin) rows = RowsMin;
            // IntegralHeight is off, so the list is exactly this tall and shows a whole number of
            // rows.
            int fit = rowH * rows;

            // Delete and Folder sit 14 pixels below the list, and the card ends 24 pixels below
            // them.
            int buttonsY = ly + fit + Theme.Scale(14);
            int listCardH = buttonsY + (smallBtnH + Theme.Scale(24) - P);

            var lCard = NewCard(ltop, listCardH);
            lCard.Controls.Add(new PaintedLabel { Text = "Сайты, которым доверяем", Font = Theme.SubtitleFont, ForeColor = Theme.PrimaryText,
                                         Location = new Point(P + Theme.Scale(24), py) });
            // AutoSize is off and the text is right-aligned in a 130-pixel box, so a longer count
            // grows to the left and stays aligned with the card's right edge.
            lCount = new PaintedLabel { Font = Theme.Small, ForeColor = Theme.MutedText, AutoSize = false,
                               TextAlign = ContentAlignment.MiddleRight,
                               Location = new Point(P + CW - Theme.Scale(154), py + Theme.Scale(4)), Size = new Size(Theme.Scale(130), Theme.Small.Height),
                               Parent = lCard };

            int bx = Theme.Scale(118);
            // The rounded Pill draws the field's outline, and the borderless TextBox sits inside
            // it. Its y is (inputH - Body.Height) / 2 = 18 / 2 = 9, which centres the text
            // vertically.
            var pill = new Pill { Size = new Size(pillW, inputH), Location = new Point(P + Theme.Scale(24), fy), Parent = lCard };
            tAdd = new TextBox { BorderStyle = BorderStyle.None, Font = Theme.Body, BackColor = Theme.Field, ForeColor = Theme.PrimaryText,
                                 Location = new Point(Theme.Scale(18), (inputH - Theme.Body.Height) / 2), Size = new Size(pill.Width - Theme.Scale(36), Theme.Body.Height), Parent = pill };
            tAdd.KeyDown += delegate(object s, KeyEventArgs e) {
                // SuppressKeyPress keeps the single-line text box from also handling Enter after
                // DoAdd runs.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoAdd(); }
            };
            bAdd = new Btn { Text = "Добавить", Size = new Size(bx, inputH),
                             Location = new Point(P + CW - Theme.Scale(24) - bx, fy), Parent = lCard };
            bAdd.Click += delegate { DoAdd(); };

            lMsg = new PaintedLabel { Font = Theme.Small, ForeColor = Theme.SecondaryText, AutoSize = false,
                             Location = new Point(P + Theme.Scale(26), cy), Size = new Size(CW - Theme.Scale(52), Theme.Small.Height ), Parent = lCard };

            // OwnerDrawFixed with ItemHeight = rowH hands every row to DrawRow. MultiExtended lets
            // the user select several domains with Shift or Ctrl for DoDelete.
            list = new ListBox { BorderStyle = BorderStyle.None, Font = Theme.Body, BackColor = Theme.Card,
                                 DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = rowH,
                                 IntegralHeight = false, SelectionMode = SelectionMode.MultiExtended,
                                 Location = new Point(P + Theme.Scale(10), ly), Size = new Size(CW - Theme.Scale(36), fit), Parent = lCard };
            list.DrawItem += DrawRow;
            list.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Delete) DoDelete(); };
            // Probes the selected host again; added = false only changes the wording of the first
            // message.
            list.DoubleClick += delegate { if (list.SelectedItem != null) ProbeAsync((string)list.SelectedItem, false); };

            bDel = new Btn { Text = "Удалить выбранные", Danger = true, Size = new Size(Theme.Scale(200), smallBtnH),
                             Location = new Point(P + Theme.Scale(24), buttonsY), Parent = lCard };
            bDel.Click += delegate { DoDelete(); };
            bFolder = new Btn { Text = "Папка", Size = new Size(Theme.Scale(104), smallBtnH),
                                Location = new Point(P + CW - Theme.Scale(128), buttonsY), Parent = lCard };
            // Opens the data folder in Explorer, and any failure to start it is ignored.
            bFolder.Click += delegate { try { System.Diagnostics.Process.Start("explorer.exe", Core.DataDir); } catch { } };

            // ── применить ──
            int ay = ltop + listCardH + Theme.Scale(18);
            bApply = new Btn { Text = "Применить", Primary = true, Font = Theme.BodyB, Size = new Size(Theme.Scale(200), btnH),
                               Location = new Point(W - M - Theme.Scale(200), ay) };
            bApply.Click += delegate { DoApply(); };
            Controls.Add(bApply);

            lFoot = new PaintedLabel { Text = "После изменений закройте браузер\nполностью и откройте заново.",
                              Font = Theme.Small, ForeColor = Theme.SecondaryText,
                              Location = new Point(M + Theme.Scale(2), ay + (btnH - Theme.Small.Height * 2) / 2) };
            Controls.Add(lFoot);

            // The final height equals fixedH + fit, which is the value the row count was computed
            // against.
            ClientSize = new Size(W, ay + btnH + Theme.Scale(24));

            // domains stays null until this handler runs; RefreshView checks for null so that it
            // can also be called earlier.
            Load += delegate {
                SendMessage(tAdd.Handle, EM_SETCUEBANNER, (IntPtr)1, "добавить сайт, например bank.ru");
                // Runs before LoadDomains, so the list that is read reflects whatever the
                // migration wrote.
                Core.MigrateFromZamok();
                domains = Core.LoadDomains();
                RefreshView();
            };
        }

        /// <summary>
        /// y and h describe the content area. The card grows by P on every side and moves up and
        /// left by P. For example, NewCard(92, 112) with P = 8 gives a card at (16, 84) of size 528
        /// × 128 at scale 1.
        /// </summary>
        Card NewCard(int y, int h) {
            var c = new Card { Location = new Point(M - P, y - P), Size = new Size(CW + P * 2, h + P * 2) };
            Controls.Add(c);
            return c;
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            var g = e.Graphics;
            var rc = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            // The brush runs corner to corner across the whole client area. The ColorBlend adds a
            // third stop, so GradientMiddle falls at 55% rather than halfway.
            using (var br = new LinearGradientBrush(rc, Theme.GradientStart, Theme.GradientEnd, LinearGradientMode.ForwardDiagonal)) {
                var cb = new ColorBlend();
                cb.Colors = new Color[] { Theme.GradientStart, Theme.GradientMiddle, Theme.GradientEnd };
                cb.Positions = new float[] { 0, 0.55f, 1 };
                br.InterpolationColors = cb;
                g.FillRectangle(br, rc);
            }
        }

        void DrawRow(object sender, DrawItemEventArgs e) {
            // The list box can raise DrawItem with index -1 when there is no item to paint.
            if (e.Index < 0) return;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var bg = new SolidBrush(Theme.Card)) g.FillRectangle(bg, e.Bounds);
            bool sel = (e.State & DrawItemState.Selected) != 0;
            // The row shrinks by one pixel top and bottom so neighbouring selection pills do not
            // touch. A radius of half the height gives the pills fully round ends.
            var r = new Rectangle(e.Bounds.X + Theme.Scale(2), e.Bounds.Y + 1, e.Bounds.Width - Theme.Scale(8), e.Bounds.Height - 2);
            if (sel) {
                using (var p = Theme.Round(r, r.Height / 2))
                using (var br = new SolidBrush(Theme.AccentBg)) g.FillPath(br, p);
            }
            // Text is indented 20 pixels inside the pill and cut with an ellipsis when a domain is
            // too long for the row.
            TextRenderer.DrawText(g, (string)list.Items[e.Index], Theme.Body,
                new Rectangle(r.X + Theme.Scale(20), r.Y, r.Width - Theme.Scale(28), r.Height),
                sel ? Theme.Accent : Theme.PrimaryText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        // ── обновление ──────────────────────────────────────────────────

        void RefreshView() {
            // Reloads everything from Core on every call. Trust counts as on when any browser is
            // configured, and the applied domains are read from the first configured browser only.
            cert = Core.LoadCert();
            bool ok = Core.CertValid(cert);
            var confs = Core.Configured();
            var inst = Core.Installed();
            bool on = confs.Count > 0;
            var applied = on ? Core.AppliedDomains(confs[0].Key) : new List<string>();

            dot.Color = on ? Theme.SuccessColor : Theme.MutedText;
            lState.Text = on ? "Включено" : "Выключено";
            lState.ForeColor = on ? Theme.PrimaryText : Theme.SecondaryText;
            string names = on ? string.Join(", ", confs.Select(b => b.Name).ToArray())
                     : inst.Count > 0 ? "найдены: " + string.Join(", ", inst.Select(b => b.Name).ToArray())
                     : "браузеры не найдены";
            // For example, 21 applied sites read "21 сайт" followed by the configured browser
            // names. When trust is off, only the found browsers or the "not found" text is shown.
            lStateSub.Text = on ? applied.Count + " " + Plural(applied.Count, "сайт", "сайта", "сайтов") + "  ·  " + names : names;

            // Compares sorted copies, so applied [b, a] and domains [a, b] are not dirty. A
            // difference in duplicates or in any single entry is dirty.
            bool dirty = on && domains != null
                && !applied.OrderBy(x => x).SequenceEqual(domains.OrderBy(x => x));
            var running = Core.RunningBrowsers();
            // Only PolicyBlind entries with a non-null Path are listed.
            var blind = Core.PolicyBlind.Where(b => b.Path != null).Select(b => b.Name).ToArray();

            // Only one hint is shown, in this order of priority: certificate in the Windows store,
            // unsaved list changes, running browsers, then browsers that do not support the
            // setting.
            if (Core.InWindowsStore(cert)) {
                lHint.Text = "корень стоит в хранилище Windows — ограничение не действует";
                lHint.ForeColor = Theme.Err;
            } else if (dirty) {
                lHint.Text = "список изменён — нажмите «Применить»";
                lHint.ForeColor = Theme.Warn;
            } else if (on && running.Count > 0) {
                // The verb takes its plural ending when more than one browser is running.
                lHint.Text = string.Join(", ", running.ToArray()) + (running.Count > 1 ? " запущены" : " запущен") + " — закройте и откройте заново";
                lHint.ForeColor = Theme.MutedText;
            } else if (blind.Length > 0) {
                lHint.Text = string.Join(", ", blind) + ": эту настройку не поддерживает";
                lHint.ForeColor = Theme.MutedText;
            } else {
                lHint.Text = "";
            }

            bOff.Visible = on;

            if (ok) {
                lCertT.Text = "Сертификат Минцифры";
                lCertSub.Text = "действителен до " + cert.NotAfter.ToString("dd.MM.yyyy");
                lCertOk.Text = "отпечаток совпал с эталоном";
                bCert.Text = "Обновить";
            } else {
                lCertT.Text = cert == null ? "Сертификат не скачан" : "Сертификат не принят";
                lCertSub.Text = cert == null ? "2 КБ с сайта gu-st.ru" : "отпечаток не совпал или срок истёк";
                lCertOk.Text = "";
                bCert.Text = "Скачать";
            }

            // The rebuild keeps the selection by value. Selected domains that are no longer in the
            // list are dropped because IndexOf returns -1.
            if (domains != null) {
                // Сохраняем выбор при обновлении списка.
                var sel = list.SelectedItems.Cast<string>().ToList();
                list.BeginUpdate();
                list.Items.Clear();
                foreach (var d in domains) list.Items.Add(d);
                foreach (var d in sel) {
                    int i = list.Items.IndexOf(d);
                    if (i >= 0) list.SetSelected(i, true);
                }
                list.EndUpdate();
                lCount.Text = domains.Count + " " + Plural(domains.Count, "сайт", "сайта", "сайтов");
            }

            // Apply needs a valid certificate, at least one domain and at least one installed
            // browser. DoApply checks the certificate and the browsers again itself.
            bApply.Enabled = ok && domains != null && domains.Count > 0 && inst.Count > 0;
            bDel.Enabled = list.Items.Count > 0;
        }

        /// <summary>
        /// Russian noun agreement: 1, 21, 101 give one; 2–4, 22–24 give few; 0, 5–20, 11–14, 111
        /// give many. For example, 12 has m10 = 2 but m100 = 12, so it is many.
        /// </summary>
        static string Plural(int n, string one, string few, string many) {
            int m10 = n % 10, m100 = n % 100;
            if (m10 == 1 && m100 != 11) return one;
            if (m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14)) return few;
            return many;
        }

        void Msg(string s, Color c) { lMsg.ForeColor = c; lMsg.Text = s; }

        // ── действия ────────────────────────────────────────────────────

        void DoDownload() {
            // Disabling the button stops a second download from starting while the thread runs.
            // RefreshView later resets its caption to Скачать or Обновить.
            bCert.Enabled = false;
            bCert.Text = "…";
            Msg("Скачиваю сертификат…", Theme.SecondaryText);
            new Thread(delegate() {
                string err = null;
                // Core.Download returns null on success or an error text. An exception is turned
                // into an error text here, so the UI callback always runs.
                try { err = Core.Download(); } catch (Exception e) { err = "Не удалось скачать: " + e.Message; }
                // Control updates must happen on the UI thread, so the result is sent back with
                // BeginInvoke.
                BeginInvoke((Action)delegate {
                    bCert.Enabled = true;
                    RefreshView();
                    if (err != null) Msg(err, Theme.Err); else Msg("Сертификат скачан, отпечаток проверен.", Theme.SuccessColor);
                });
            }) { IsBackground = true }.Start();
        }

        void DoAdd() {
            // Empty normalized input is ignored silently. Invalid input is echoed as trimmed raw
            // text, not in its normalized form.
            string d = Core.Normalize(tAdd.Text);
            if (d.Length == 0) return;
            if (!Core.IsValid(d)) { Msg("«" + tAdd.Text.Trim() + "» — не похоже на адрес сайта.", Theme.Err); return; }
            // A duplicate only warns and clears the box; nothing is saved.
            if (domains.Contains(d)) { Msg(d + " — уже в списке.", Theme.Warn); tAdd.Clear(); return; }
            domains.Add(d);
            // Ordinal sort keeps the saved order the same as the order ProbeAsync and RefreshView
            // produce.
            domains.Sort(StringComparer.Ordinal);
            Core.SaveDomains(domains);
            tAdd.Clear();
            RefreshView();
            int i = list.Items.IndexOf(d);
            if (i >= 0) {
                list.ClearSelected();
                list.SetSelected(i, true);
                // Scrolls so that up to two rows above the new entry stay visible.
                list.TopIndex = Math.Max(0, i - 2);
            }
            // Probes the new host so that other names in its certificate can be added
            // automatically.
            ProbeAsync(d, true);
        }

        void DoDelete() {
            var sel = list.SelectedItems.Cast<string>().ToList();
            if (sel.Count == 0) { Msg("Сначала выберите сайт в списке.", Theme.Warn); return; }
            // List.Remove drops the first match; the list does not normally hold duplicates,
            // because DoAdd rejects them and ProbeAsync applies Distinct.
            foreach (var d in sel) domains.Remove(d);
            Core.SaveDomains(domains);
            RefreshView();
            // Deleting only saves the list, so the user is told to press Apply, and RefreshView
            // shows the dirty hint.
            Msg("Удалено: " + sel.Count + ". Нажмите «Применить».", Theme.SecondaryText);
        }

        // Читает сертификат, предъявляемый сервером, и добавляет в список остальные его имена.
        void ProbeAsync(string host, bool added) {
            Msg((added ? "Добавлен " : "Проверяю ") + host + " — смотрю его сертификат…", Theme.SecondaryText);
            new Thread(delegate() {
                // Only the network probe runs on the worker thread. domains is read and changed
                // only inside the BeginInvoke callback, on the UI thread.
                var p = Core.ProbeHost(host);
                BeginInvoke((Action)delegate {
                    if (p.Kind == Core.Probe.Unreachable) { Msg(host + " — не удалось проверить, нет связи.", Theme.Warn); return; }

                    var extra = new List<string>();
                    var work = new List<string>(domains);
                    // Wildcards are stripped, so "*.bank.ru" becomes "bank.ru". Shortest names
                    // come first, so a parent that is accepted earlier can cover longer subdomains
                    // through Covered, because it is added to work.
                    foreach (var n in p.Names.Select(x => x.TrimStart('*').TrimStart('.')).Distinct().OrderBy(x => x.Length)) {
                        if (n.Length == 0 || Core.Covered(n, work)) continue;
                        extra.Add(n); work.Add(n);
                        // At most 8 extra names are added from one certificate.
                        if (extra.Count >= 8) break;
                    }

                    // With an ordinary certificate and nothing new to add, nothing changes. If
                    // extra names were found, they are added even in that case.
                    if (p.Kind == Core.Probe.Other && extra.Count == 0) {
                        Msg(host + " — обычный сертификат, он и так открывается.", Theme.SecondaryText);
                        return;
                    }
                    if (extra.Count > 0) {
                        domains.AddRange(extra);
                        // Distinct guards against names that are already in the list but were not
                        // caught by Covered.
                        domains = domains.Distinct().ToList();
                        domains.Sort(StringComparer.Ordinal);
                        Core.SaveDomains(domains);
                        RefreshView();
                        Msg(host + ": в сертификате есть и " + string.Join(", ", extra.ToArray()) + " — добавил, иначе не сработает.", Theme.SuccessColor);
                    } else {
                        Msg(host + " — сертификат Минцифры, всё нужное в списке.", Theme.SuccessColor);
                    }
                });
            }) { IsBackground = true }.Start();
        }

        void DoApply() {
            // Checks the certificate loaded by the last RefreshView, not the file on disk.
            if (!Core.CertValid(cert)) { Msg("Сначала скачайте сертификат.", Theme.Err); return; }
            // Installed browsers are read again instead of relying on the last refresh.
            var inst = Core.Installed();
            if (inst.Count == 0) { Msg("Не найдено ни одного браузера на Chromium.", Theme.Err); return; }
            try {
                Core.Apply(cert, domains, inst);
                RefreshView();
                Msg("Готово: " + string.Join(", ", inst.Select(b => b.Name).ToArray()) + ". Закройте браузер полностью и откройте заново.", Theme.SuccessColor);
            } catch (Exception e) {
                Msg("Ошибка записи: " + e.Message, Theme.Err);
            }
        }

        // Зелёный квадрат с кривой.
        static Icon MakeIcon() {
            // A 64 × 64 bitmap: a rounded square inset 2 pixels with radius 14, then a thick
            // round-capped curve.
            var bmp = new Bitmap(64, 64);
            using (var g = Graphics.FromImage(bmp)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (var br = new SolidBrush(Theme.Accent))
                using (var p = Theme.Round(new Rectangle(2, 2, 60, 60), 14)) g.FillPath(br, p);
                using (var pen = new Pen(Theme.GradientStart, 7)) {
                    pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                    // Seven points give one start point and two cubic Bézier segments of three
                    // points each.
                    g.DrawBeziers(pen, new[] { new Point(22, 52), new Point(22, 38), new Point(42, 36), new Point(42, 22), new Point(42, 12), new Point(30, 12), new Point(26, 12) });
                }
            }
            // Icon.FromHandle wraps the HICON that GetHicon creates from the bitmap.
            return Icon.FromHandle(bmp.GetHicon());
        }
    }
}
