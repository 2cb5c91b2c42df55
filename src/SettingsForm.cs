/*
 * Builds the settings window as a tab control with three kinds of tab: a General page, one tab for
 * the default profile, and one tab for each named profile. Each profile tab keeps its Profile in
 * Tag and a ProfilePage as its first control. Handlers read and save the host's S settings
 * directly and call the IHost for every action. Changing the language, activating a license or
 * removing one asks the host to rebuild the settings through BeginInvoke. A user close only hides
 * the form unless AllowClose is set. WindowPicker is a separate modal dialog that returns a chosen
 * window's process and title.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenRuler
{
    /// <summary>Okno nastavení: záložka Obecné, výchozí profil a pojmenované profily.</summary>
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// Gives access to the settings object S, the license state and every action. Each page
        /// created here receives the same host.
        /// </summary>
        private readonly IHost _host;
        private readonly TabControl _tabs;
        private readonly Button _add, _remove;

        /// <summary>
        /// While this is false, a close started by the user is cancelled and the window goes to the
        /// tray instead (see OnFormClosing).
        /// </summary>
        public bool AllowClose { get; set; }

        /// <summary>
        /// selectProfileId chooses the tab shown first. If no profile tab has that id, the General
        /// tab at index 0 stays selected. Tabs are always in this order: General, the default
        /// profile, then S.Profiles in list order.
        /// </summary>
        public SettingsForm(IHost host, int selectProfileId)
        {
            _host = host; var S = host.S;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = L.T("app.name");
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1024, 620); Font = new Font("Segoe UI", 9F);
            // If the icon cannot be read, the error is ignored and the form keeps its default
            // icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _tabs = new TabControl { Dock = DockStyle.Fill };
            var general = new TabPage(L.T("tab.general"));
            general.Controls.Add(new GeneralPage(host, this) { Dock = DockStyle.Fill });
            _tabs.TabPages.Add(general);
            AddTab(S.Default);
            foreach (Profile p in S.Profiles) AddTab(p);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            // Adding is enabled only when host.Pro is true. The remove button is controlled by
            // SyncButtons instead.
            _add = new Button { Text = L.T("profile.add"), Location = new Point(8, 8), Size = new Size(170, 28), Enabled = host.Pro };
            _remove = new Button { Text = L.T("profile.remove"), Location = new Point(184, 8), Size = new Size(170, 28) };
            var exit = new Button { Text = L.T("tray.exit"), Location = new Point(876, 8), Size = new Size(140, 28) };
            bottom.Controls.AddRange(new Control[] { _add, _remove, exit });
            Controls.Add(_tabs);
            Controls.Add(bottom);

            _add.Click += delegate
            {
                // The new id is one more than the largest id among the default and all named
                // profiles, so ids stay unique after removals. For example, a default of 1 and
                // profiles 2 and 5 give 6.
                int id = S.Default.Id;
                foreach (Profile q in S.Profiles) id = Math.Max(id, q.Id);
                var p = new Profile { Id = id + 1, Name = L.T("profile.new") };
                // The profile is added and saved first. Its tab is then appended and selected,
                // which raises SelectedIndexChanged and so calls SyncButtons.
                S.Profiles.Add(p); S.Save();
                _tabs.SelectedTab = AddTab(p);
            };
            _remove.Click += delegate
            {
                // The remove button is visible only on a named profile's tab, so Tag holds a
                // Profile here.
                TabPage tab = _tabs.SelectedTab; var p = (Profile)tab.Tag;
                if (MessageBox.Show(this, string.Format(L.T("profile.removeAsk"), p.Name), L.T("app.name"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                _host.RemoveProfile(p);
                // Named profile tabs sit at index 2 or later, behind General and the default tab.
                // The decrement therefore always lands on an existing tab.
                _tabs.SelectedIndex--;   // nejdřív vybrat sousední záložku
                // Removing a tab from TabPages does not dispose it, so it is disposed explicitly.
                _tabs.TabPages.Remove(tab); tab.Dispose();
            };
            exit.Click += delegate { _host.Exit(); };
            // Keeps the remove button's visibility in step with the tab that is selected.
            _tabs.SelectedIndexChanged += delegate { SyncButtons(); };

            foreach (TabPage t in _tabs.TabPages)
                if (t.Tag is Profile p && p.Id == selectProfileId) _tabs.SelectedTab = t;
            SyncButtons();
        }

        /// <summary>
        /// Titles the tab with the localized default label or with the profile name, and appends it
        /// at the end. The Profile stored in Tag is what remove, CurrentProfileId and
        /// UpdateTabTitle look up later.
        /// </summary>
        private TabPage AddTab(Profile p)
        {
            var tab = new TabPage(p.IsDefault ? L.T("profile.default") : p.Name) { Tag = p };
            tab.Controls.Add(new ProfilePage(_host, p, this) { Dock = DockStyle.Fill });
            _tabs.TabPages.Add(tab);
            return tab;
        }

        // Odebrat jde jen pojmenovaný profil.
        private void SyncButtons()
        {
            // The General tab has no Tag, so p is null there and the remove button is hidden as
            // well.
            var p = _tabs.SelectedTab?.Tag as Profile;
            _remove.Visible = p != null && !p.IsDefault;
        }

        /// <summary>
        /// Yields the ProfilePage that AddTab put first in each tab. The General tab holds a
        /// GeneralPage and is skipped.
        /// </summary>
        private IEnumerable<ProfilePage> Pages()
        {
            foreach (TabPage t in _tabs.TabPages)
                if (t.Controls[0] is ProfilePage pp) yield return pp;
        }

        /// <summary>Id profilu vybrané záložky; 0 = Obecné.</summary>
        public int CurrentProfileId
        {
            // Handlers read this before asking the host to rebuild, so the rebuilt window can open
            // on the same tab.
            get { var p = _tabs.SelectedTab?.Tag as Profile; return p == null ? 0 : p.Id; }
        }

        /// <summary>
        /// Finds the tab by reference to the Profile object stored in Tag, not by Id.
        /// </summary>
        public void UpdateTabTitle(Profile p)
        {
            foreach (TabPage t in _tabs.TabPages)
                if (ReferenceEquals(t.Tag, p)) t.Text = p.Name;
        }

        /// <summary>
        /// Forwards to every profile page; the General page is not touched.
        /// </summary>
        public void RefreshRulerState() { foreach (ProfilePage pp in Pages()) pp.RefreshRulerState(); }

        public void ReloadValues() { foreach (ProfilePage pp in Pages()) pp.LoadValues(); }

        // Křížek okno jen schová do tray; zavírá ho až controller (AllowClose).
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only UserClosing is intercepted. Closes for any other reason, such as Windows
            // shutdown, pass through to base unchanged.
            if (e.CloseReason == CloseReason.UserClosing && !AllowClose) { e.Cancel = true; _host.HideToTray(); }
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Contents of the General tab: groups for language, per-monitor calibration, hotkeys, license
    /// and updates, each placed at fixed coordinates.
    /// </summary>
    internal sealed class GeneralPage : Panel
    {
        private readonly IHost _host;
        private readonly SettingsForm _form;

        public GeneralPage(IHost host, SettingsForm form)
        {
            _host = host; _form = form; var S = host.S;
            var gLang = new GroupBox { Text = L.T("gen.language"), Location = new Point(8, 8), Size = new Size(600, 60) };
            Controls.Add(gLang);
            var lang = new ComboBox { Location = new Point(12, 24), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            int sel = 0;
            // Element 0 of each L.Languages entry is compared with S.Language and element 1 is
            // shown. If nothing matches, the first language is selected.
            for (int i = 0; i < L.Languages.Length; i++) { lang.Items.Add(L.Languages[i][1]); if (L.Languages[i][0] == S.Language) sel = i; }
            lang.SelectedIndex = sel;
            gLang.Controls.Add(lang);
            lang.SelectedIndexChanged += delegate
            {
                string code = L.Languages[lang.SelectedIndex][0];
                // Nothing is saved or rebuilt when the chosen code equals the saved one.
                if (code == S.Language) return;
                S.Language = code; S.Save();
                _host.LanguageChanged();
                int id = _form.CurrentProfileId;
                // The tab id is captured first. The rebuild is then posted so it runs after this
                // event handler has returned, not inside it.
                _form.BeginInvoke((Action)(() => _host.RebuildSettings(id)));
            };

            // At most four monitors are listed. The group grows by 32 pixels per row, so two
            // screens give a height of 52 + 64 = 116.
            var screens = Screen.AllScreens; int rows = Math.Min(screens.Length, 4);
            var gCal = new GroupBox { Text = L.T("gen.calib"), Location = new Point(8, 76), Size = new Size(600, 52 + rows * 32) };
            Controls.Add(gCal);
            for (int i = 0; i < rows; i++)
            {
                var s = screens[i]; int y = 24 + i * 32;
                var label = new Label { Text = string.Format(L.T("gen.monitor"), i + 1, s.Bounds.Width, s.Bounds.Height) + (s.Primary ? " " + L.T("gen.primary") : ""), Location = new Point(12, y + 3), Size = new Size(300, 20) };
                var num = new NumericUpDown { Location = new Point(318, y), Width = 80, Minimum = 5, Maximum = 400, DecimalPlaces = 2, Increment = 0.1M };
                var reset = new Button { Text = L.T("gen.auto"), Location = new Point(404, y - 1), Size = new Size(70, 26) };
                gCal.Controls.Add(label); gCal.Controls.Add(num); gCal.Controls.Add(reset);
                // Each row captures its own loading flag. Both handlers use it so that
                // ValueChanged ignores values the code sets itself.
                string dev = s.DeviceName; bool loading = true;
                // Shows S.PixelsPerMm multiplied by 10 and rounded to two places, so 3.78 becomes
                // 37.80. The value is clamped to the spinner's 5–400 range because an out-of-range
                // Value throws.
                num.Value = (decimal)Math.Max(5, Math.Min(400, Math.Round(S.PixelsPerMm(dev) * 10, 2)));
                loading = false;
                // A user edit stores the spinner value under this device name in S.Calib and
                // raises the change event; nothing is saved here.
                num.ValueChanged += delegate { if (loading) return; S.Calib[dev] = (double)num.Value; S.RaiseChanged(); };
                reset.Click += delegate
                {
                    // Drops this device's stored override. The spinner is then refilled from
                    // S.PixelsPerMm with loading set, so the refill is not written back as a new
                    // override.
                    S.Calib.Remove(dev);
                    loading = true; num.Value = (decimal)Math.Max(5, Math.Min(400, Math.Round(S.PixelsPerMm(dev) * 10, 2))); loading = false;
                    S.RaiseChanged();
                };
            }
            var calHint = new Label { Text = L.T("gen.calibHint"), Location = new Point(12, 26 + rows * 32), Size = new Size(580, 20), ForeColor = SystemColors.GrayText };
            gCal.Controls.Add(calHint);

            int ghY = gCal.Bottom + 8;
            // The whole group is disabled unless host.Pro is true, and a locked note is then added
            // to its caption.
            var gHk = new GroupBox { Text = L.T("gen.hotkeys") + (_host.Pro ? "" : "  — " + L.T("pro.locked")), Location = new Point(8, ghY), Size = new Size(600, 196), Enabled = _host.Pro };
            Controls.Add(gHk);
            var hkOn = new CheckBox { Text = L.T("gen.hotkeysOn"), Location = new Point(12, 22), AutoSize = true, Checked = S.HotkeysEnabled };
            gHk.Controls.Add(hkOn);
            // Display-only list of key combinations; nothing here registers them.
            string[] custom = { "Ctrl+Alt+H — " + L.T("hk.h"), "Ctrl+Alt+V — " + L.T("hk.v"), "Ctrl+Alt+S — " + L.T("hk.shade"), "Ctrl+Alt+F — " + L.T("hk.follow"), "Ctrl+Alt+↑ / ↓ — " + L.T("hk.updown"), "Ctrl+Alt+← / → — " + L.T("hk.leftright") };
            gHk.Controls.Add(new Label { Text = string.Join("\n", custom), Location = new Point(12, 48), Size = new Size(576, 112) });
            var fail = new Label { Location = new Point(12, 160), Size = new Size(576, 32), ForeColor = Color.Firebrick };
            gHk.Controls.Add(fail);
            // Lists the hotkeys the host failed to register, or clears the label when there are
            // none. It runs once now and again after each toggle.
            Action showFail = delegate { fail.Text = _host.HotkeyFailures.Count > 0 ? L.T("gen.hotkeysBusy") + " " + string.Join(", ", _host.HotkeyFailures) : ""; };
            showFail();
            // The setting is stored and saved before the host re-applies hotkeys. The failure text
            // is refreshed last so it reflects that attempt.
            hkOn.CheckedChanged += delegate { S.HotkeysEnabled = hkOn.Checked; S.Save(); _host.ApplyHotkeys(); showFail(); };

            var gLic = new GroupBox { Text = L.T("lic.group"), Location = new Point(620, 8), Size = new Size(388, 258) };
            Controls.Add(gLic);
            var status = new Label { Location = new Point(12, 24), Size = new Size(364, 40), Font = new Font(Font, FontStyle.Bold) };
            gLic.Controls.Add(status);
            // A non-null LicenseInfo shows license details and a remove button. Otherwise the key
            // entry controls are built.
            var info = _host.LicenseInfo;
            if (info != null)
            {
                status.Text = L.T("lic.active"); status.ForeColor = Color.ForestGreen;
                // An empty owner is shown as a dash.
                gLic.Controls.Add(new Label { Text = string.Format(L.T("lic.details"), info.Serial, info.Issued.ToString("dd.MM.yyyy"), string.IsNullOrEmpty(info.Owner) ? "—" : info.Owner), Location = new Point(12, 66), Size = new Size(364, 60) });
                var rm = new Button { Text = L.T("lic.remove"), Location = new Point(12, 130), Size = new Size(160, 28) };
                gLic.Controls.Add(rm);
                rm.Click += delegate
                {
                    if (MessageBox.Show(_form, L.T("lic.removeAsk"), L.T("app.name"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    _host.RemoveLicense();
                    // After removal the settings are rebuilt on the General tab, since id 0 means
                    // General.
                    _form.BeginInvoke((Action)(() => _host.RebuildSettings(0)));
                };
            }
            else
            {
                status.Text = L.T("lic.free");
                // Zneplatněný uložený klíč ohlásíme hned, bez čekání na stisk „Aktivovat".
                string preErr = _host.IsRevokedKey(S.LicenseKey) ? L.T("lic.revoked") : "";
                gLic.Controls.Add(new Label { Text = L.T("lic.enter"), Location = new Point(12, 66), AutoSize = true });
                var tb = new TextBox { Location = new Point(12, 88), Size = new Size(364, 78), Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F) };
                gLic.Controls.Add(tb);
                var act = new Button { Text = L.T("lic.activate"), Location = new Point(12, 172), Size = new Size(160, 30) };
                var paste = new Button { Text = L.T("lic.paste"), Location = new Point(178, 172), Size = new Size(198, 30) };
                gLic.Controls.Add(act); gLic.Controls.Add(paste);
                var err = new Label { Location = new Point(12, 206), Size = new Size(364, 46), ForeColor = Color.Firebrick, Text = preErr };
                gLic.Controls.Add(err);
                // Shared by the Activate and Paste buttons. On success the rebuild is posted after
                // the message box closes and keeps the current tab. On failure the label shows a
                // revoked-key message or a bad-key message.
                Action activate = delegate
                {
                    if (_host.ActivateLicense(tb.Text))
                    {
                        MessageBox.Show(_form, L.T("lic.thanks"), L.T("app.name"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        _form.BeginInvoke((Action)(() => _host.RebuildSettings(_form.CurrentProfileId)));
                    }
                    else { err.ForeColor = Color.Firebrick; err.Text = L.T(_host.IsRevokedKey(tb.Text) ? "lic.revoked" : "lic.bad"); }
                };
                act.Click += delegate { activate(); };
                paste.Click += delegate
                {
                    // A null result from License.Extract shows an error instead of trying
                    // activation. ClipboardText also returns null when there is no text or the
                    // clipboard cannot be read.
                    string got = License.Extract(ClipboardText());
                    if (got == null) { err.ForeColor = Color.Firebrick; err.Text = L.T("lic.noClip"); return; }
                    tb.Text = got; activate();
                };
                // Klíč ze schránky doplníme sami při aktivaci okna — odebraný klíč
                // (RemovedKey) a zneplatněné klíče ale necháme být.
                EventHandler pickUp = delegate
                {
                    // Never overwrites text the user has already typed, and does nothing once the
                    // text box has been disposed.
                    if (tb.IsDisposed || tb.Text.Trim().Length > 0) return;
                    string got = License.Extract(ClipboardText());
                    // Only a key that parses and whose serial S does not list as revoked is filled
                    // in. It is shown with a note but not activated.
                    if (got == null || got == _host.RemovedKey || !License.TryParse(got, out var inf) || S.IsRevoked(inf.Serial)) return;
                    tb.Text = got; err.ForeColor = Color.ForestGreen; err.Text = L.T("lic.fromClip");
                };
                // Runs on every activation of the form and once when the group's window handle is
                // created.
                _form.Activated += pickUp;
                gLic.HandleCreated += pickUp;
                // Activated belongs to the form rather than this page, so that subscription is
                // removed when the text box is disposed. HandleCreated needs no removal because it
                // belongs to gLic.
                tb.Disposed += delegate { _form.Activated -= pickUp; };
            }

            var gUpd = new GroupBox { Text = L.T("upd.group"), Location = new Point(620, 272), Size = new Size(388, 112) };
            Controls.Add(gUpd);
            gUpd.Controls.Add(new Label { Text = "RowFocus · " + string.Format(L.T("about.version"), Updater.Current), Location = new Point(12, 22), AutoSize = true, Font = new Font(Font, FontStyle.Bold) });
            var web = new LinkLabel { Text = "ixtenor.pro/rowfocus", Location = new Point(240, 22), AutoSize = true };
            web.LinkClicked += delegate { Updater.OpenUrl(Updater.LandingUrl); };
            gUpd.Controls.Add(web);
            var autoUpd = new CheckBox { Text = L.T("upd.auto"), Location = new Point(12, 44), Size = new Size(368, 22), Checked = S.AutoUpdate };
            gUpd.Controls.Add(autoUpd);
            autoUpd.CheckedChanged += delegate { S.AutoUpdate = autoUpd.Checked; S.Save(); };
            var check = new Button { Text = L.T("upd.check"), Location = new Point(12, 72), Size = new Size(150, 28) };
            var ustat = new Label { Location = new Point(168, 70), Size = new Size(212, 34), ForeColor = SystemColors.GrayText };
            gUpd.Controls.Add(check); gUpd.Controls.Add(ustat);
            // Status callback for the update check. It ignores text that arrives after the label
            // has been disposed, for example after a rebuild.
            Action<string> setStat = t => { if (!ustat.IsDisposed) ustat.Text = t; };
            check.Click += delegate { _host.CheckUpdatesNow(setStat); };

            int helpY = gHk.Bottom + 8;
            // The help text fills the space from below the hotkey group down to y 532, but is
            // never shorter than 60 pixels.
            Controls.Add(new Label
            {
                Text = L.T("help"),
                Location = new Point(10, helpY), Size = new Size(600, Math.Max(60, 532 - helpY)),
                ForeColor = SystemColors.GrayText, Font = new Font("Segoe UI", 8.25F)
            });
        }

        // Schránka může být na chvíli zamčená jinou aplikací → výjimka, ne pád settings okna.
        private static string ClipboardText()
        {
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Modal dialog that lists application windows from Native.ListAppWindows; only Pick creates
    /// it.
    /// </summary>
    internal sealed class WindowPicker : Form
    {
        private readonly ListBox _list;
        /// <summary>
        /// Parallel to the list box: entry i in the list describes _items[i].
        /// </summary>
        private readonly List<Tuple<IntPtr, string, string>> _items;

        private WindowPicker()
        {
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = L.T("pick.title");
            FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(560, 400); Font = new Font("Segoe UI", 9F);
            Controls.Add(new Label { Text = L.T("pick.hint"), Location = new Point(10, 10), Size = new Size(540, 20) });
            _list = new ListBox { Location = new Point(10, 34), Size = new Size(540, 316), IntegralHeight = false };
            Controls.Add(_list);
            _items = new List<Tuple<IntPtr, string, string>>();
            foreach (var t in Native.ListAppWindows())
                if (t.Item3.Length > 0) _items.Add(t);
            foreach (var t in _items) _list.Items.Add(t.Item3 + "  —  " + t.Item2);
            if (_list.Items.Count > 0) _list.SelectedIndex = 0;
            var ok = new Button { Text = "OK", Location = new Point(364, 360), Size = new Size(90, 30), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = L.T("btn.cancel"), Location = new Point(460, 360), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };
            Controls.Add(ok); Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
            // A double-click confirms the selection the same way OK does.
            _list.DoubleClick += delegate { DialogResult = DialogResult.OK; Close(); };
        }

        public static bool Pick(IWin32Window owner, out string process, out string title)
        {
            process = null; title = null;
            using (var dlg = new WindowPicker())
            {
                // Returns false on cancel or when nothing is selected, as with an empty list; both
                // out values then stay null.
                if (dlg.ShowDialog(owner) != DialogResult.OK || dlg._list.SelectedIndex < 0) return false;
                var t = dlg._items[dlg._list.SelectedIndex];
                process = t.Item3; title = t.Item2; return true;
            }
        }
    }
}
