using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ScreenRuler
{
    /// <summary>
    /// Drží životní cyklus: nastavení, vlastnictví dvou lišt (H nebo V popisek je jen jejich vikář, stav je na RulerForm).
    /// </summary>
    internal sealed class AppController : ApplicationContext, IHost
    {
        public Settings S { get; private set; }
        public bool Pro { get { return _license != null; } }
        public License.Info LicenseInfo { get { return _license; } }
        public IList<string> HotkeyFailures { get { return _hotkeyFailures; } }
        // One-way activation link sets don't work in a double-clicked file, so activation arrives as
        // a key file and is consumed on the next launch/wake.
        internal static string LinkKeyFile { get { return System.IO.Path.Combine(Settings.Dir, "activate.key"); } }

        private License.Info _license;   // null = FREE; never publicly nullable
        private RulerSet _active;                     // sada pro popisky (v = _top, h = _side)
        private readonly Dictionary<int, RulerSet> _sets = new Dictionary<int, RulerSet>();
        private readonly EdgeHandle _top, _side;
        private readonly NotifyIcon _tray;
        private readonly Timer _timer;
        private readonly HotkeyWindow _hk = new HotkeyWindow();
        private readonly List<string> _hotkeyFailures = new List<string>();
        private SettingsForm _settings;

        // ── globální hotkeys ──
        // id, modifiers, vk, label(Ctrl+Alt+…)
        public static readonly Tuple<int, uint, uint, string>[] Hotkeys = new[]
        {
            Tuple.Create(1, 0x4000u | 0x0002u | 0x0001u, 0x48u, "Ctrl+Alt+H"),
            Tuple.Create(2, 0x4000u | 0x0002u | 0x0001u, 0x56u, "Ctrl+Alt+V"),
            Tuple.Create(3, 0x4000u | 0x0002u | 0x0001u, 0x53u, "Ctrl+Alt+S"),
            Tuple.Create(4, 0x4000u | 0x0002u | 0x0001u, 0x46u, "Ctrl+Alt+F"),
            Tuple.Create(5, 0x0001u | 0x0002u, 0x26u, "Ctrl+Alt+↑"),
            Tuple.Create(6, 0x0001u | 0x0002u, 0x28u, "Ctrl+Alt+↓"),
            Tuple.Create(7, 0x0001u | 0x0002u, 0x25u, "Ctrl+Alt+←"),
            Tuple.Create(8, 0x0001u | 0x0002u, 0x27u, "Ctrl+Alt+→"),
        };

        /// <summary>
        /// The root of the last foreground window that was neither ours nor a shell window. It
        /// stays zero until such a window is seen.
        /// </summary>
        private nint _lastExternal;
        private nint _ctx;   // last known window context (kept even while a lens/settings is in front)
        private bool _exiting;
        /// <summary>
        /// Consecutive ticks without the cursor at the edge or over the handle; reset to zero by
        /// any hit.
        /// </summary>
        private int _topIdle, _sideIdle;   // hysteresis přes Tick pro tenké indikátory
        private readonly SynchronizationContext _ui;
        private const int TickMs = 40;
        /// <summary>
        /// The handle hides on the 19th idle tick, so at 40 ms per tick it disappears after about
        /// 0.76 s.
        /// </summary>
        private const int HideAfterTicks = 18;
        /// <summary>
        /// Pixels at each end of a monitor edge where reaching the edge does not summon a handle.
        /// </summary>
        private const int Corner = 40;
        private readonly Timer _updTimer;
        private UpdateForm _updForm;

        public AppController(EventWaitHandle showSignal, EventWaitHandle exitSignal, bool startInTray, string linkKey)
        {
            S = Settings.Load();
            L.Lang = S.Language;   // set after the first load, so tray tooltips render in the chosen language
            // Cached Pro is not authority: if the stored key has since been revoked (or has an
            // unknown/removed reference), don't let the app start as Pro until the next API check.
            License.Info saved;
            if (License.TryParse(S.LicenseKey, out saved) && !S.IsRevoked(saved.Serial))
                _license = saved;

            float scale;
            // The primary display's DPI over 96; 144 dpi gives 1.5.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
            _top = new EdgeHandle(true, scale);     // vertikální lišta → páka na HORNÍ hraně
            _side = new EdgeHandle(false, scale);   // horizontální lišta → páka na BOČNÍ hraně (dle nastavení)
            foreach (EdgeHandle h in new[] { _top, _side })
            {
                h.SettingsRequested += ShowSettings;
                h.ToggleRequested += r => SetRuler(r, !IsOnHere(r), true);
                h.DragStarted += r => { if (!IsOnHere(r)) SetRuler(r, true, true); };
                h.IsOnHere = IsOnHere;
                h.DragFinished += OnHandleDragFinished;
                // Reading Handle creates the native window here, on the UI thread; the value
                // itself is not used.
                IntPtr force = h.Handle;
            }

            Icon appIcon;
            try { appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { appIcon = SystemIcons.Application; }
            _tray = new NotifyIcon { Icon = appIcon, Text = "RowFocus", Visible = true };
            _tray.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left) ShowSettings(); };
            BuildTrayMenu();

            S.Changed += OnSettingsChanged;
            _hk.Pressed += OnHotkey;

            // Takhle spuštěná app nemůže dát Windows focus na ziskání daného okna, pokud nebude popředí
            // okno. V druhém případě se teda jedná o start na pozadí (spouštěcím úkolem)
            // proto vychytám první externí okno a zafixuji ho.
            nint first = Native.GetForegroundWindow();
            if (IsCandidate(first)) _lastExternal = Native.Root(first);

            _active = SetFor(S.Default);
            _top.Bind(_active.V);
            _side.Bind(_active.H);

            ApplyHotkeys();

            _timer = new Timer { Interval = TickMs };
            _timer.Tick += Tick;
            _timer.Start();

            _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();   // WinForms app has one; isn't guaranteed
            new System.Threading.Thread(() =>     // vlákno-bezpečné vyvolání přes UI vlákno
            {
                try
                {
                    // WaitAny returns the index of the signalled handle: 0 is show, 1 is exit.
                    WaitHandle[] hs = { showSignal, exitSignal };

                    while (true)
                    {
                        if (WaitHandle.WaitAny(hs) == 1)
                        {
                            // Exit runs on the UI thread: it tears down WinForms objects that no longer
                            // tolerate a cross-thread close from the signal-wait thread.
                            _ui.Post(_ => Exit(), null);
                            return;                       // jediná instance dostal příkaz k ukončení
                        }
                        // A show signal may come from a second launch that left a key file, so it
                        // is consumed here too.
                        _ui.Post(_ => { ShowSettings(); ActivateFromLinkFile(); }, null);
                    }
                }
                catch { /* signál nedostupný — app může pokračovat bez single-instance logiky */ }
            }) { IsBackground = true }.Start();

            if (!startInTray)   // first launch: open the settings window
                _ui.Post(_ => ShowSettings(), null);
            if (linkKey != null)   // cold start via the activation link — activate once the UI is up
                _ui.Post(_ => ActivateFromLink(linkKey), null);

            // The timer only paces the attempts: 2 min first, then hourly. AutoCheckUpdates still
            // allows at most one check per 24 h.
            _updTimer = new Timer { Interval = 120000 };   // první kontrola ~2 min po startu (nezdržuje boot)
            _updTimer.Tick += (o, e) => { _updTimer.Interval = 3600000; AutoCheckUpdates(); };
            _updTimer.Start();
        }

        #region tray menu
        private ToolStripMenuItem _miH, _miV, _miShade;

        private void BuildTrayMenu()
        {
            ContextMenuStrip oldMenu = _tray.ContextMenuStrip;
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add(L.T("tray.settings"), null, (o, e) => ShowSettings());
            m.Items.Add(new ToolStripSeparator());
            // Tray toggles pass fromHandle false, so the ruler keeps its own position and does not
            // jump to a handle.
            _miH = new ToolStripMenuItem(L.T("tray.h"), null, (o, e) => SetRuler(_active.H, !_active.H.RulerOn, false));
            _miV = new ToolStripMenuItem(L.T("tray.v"), null, (o, e) => SetRuler(_active.V, !_active.V.RulerOn, false));
            _miShade = new ToolStripMenuItem(L.T("tray.shade"), null, (o, e) => ToggleShade());
            m.Items.Add(_miH);
            m.Items.Add(_miV);
            m.Items.Add(_miShade);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(L.T("tray.exit"), null, (o, e) => Exit());
            m.Opening += (o, e) => SyncMenu();
            _tray.ContextMenuStrip = m;
            // The old menu is disposed only after the new one is attached, so the icon always has
            // a menu.
            if (oldMenu != null) oldMenu.Dispose();
        }

        private void SyncMenu()
        {
            Profile p = _active.P;
            _miH.Checked = _active.H.RulerOn;
            _miH.Enabled = p.H.Enabled;
            _miV.Checked = _active.V.RulerOn;
            _miV.Enabled = p.V.Enabled;
            _miShade.Checked = Pro && p.ShadeOn;
            _miShade.Enabled = Pro;
            _miShade.Text = L.T("tray.shade") + (Pro ? "" : "  (Pro)");
            string tip = "RowFocus — " + (p.IsDefault ? L.T("profile.default") : p.Name);
            // NotifyIcon rejects tooltip text over 63 characters, so a long profile name falls
            // back to the bare app name.
            _tray.Text = tip.Length > 63 ? "RowFocus" : tip;
        }
        #endregion

        #region per-profile rulers
        public RulerSet SetFor(Profile p)
        {
            RulerSet s;
            // One RulerSet per profile id, created on first use. Its handlers are attached only
            // then, so they are never doubled.
            if (!_sets.TryGetValue(p.Id, out s))
            {
                s = new RulerSet(p, S);
                s.H.StateChanged += OnRulerStateChanged;
                s.V.StateChanged += OnRulerStateChanged;
                _sets[p.Id] = s;
            }
            return s;
        }

        public void RemoveProfile(Profile p)
        {
            // The default profile is never removed; the rest of the app falls back to it.
            if (p.IsDefault) return;
            RulerSet s;
            if (_sets.TryGetValue(p.Id, out s))
            {
                _sets.Remove(p.Id);
                // The handles are rebound to the default set before the removed set is disposed,
                // so they never point at a disposed ruler.
                if (ReferenceEquals(_active, s))
                {
                    _active = SetFor(S.Default);
                    _top.Bind(_active.V);
                    _side.Bind(_active.H);
                }
                s.Dispose();                // odstraní okna lišty osvojené tímto profilem
            }
            // The profile leaves the settings even when it never had a ruler set.
            S.Profiles.Remove(p);
            S.Save();
        }

        private void OnRulerStateChanged()
        {
            S.Save();
            if (_settings != null && !_settings.IsDisposed) _settings.RefreshRulerState();
        }

        private bool IsOnHere(RulerForm r)
        {
            // A ruler counts as on here only if its set has a target and that target is the
            // current context.
            return r.RulerOn && r.Set.Target != IntPtr.Zero && r.Set.Target == CurrentContext();
        }

        private nint CurrentContext()
        {
            // Keep the last known context while the user is busy in a lens/settings, so the mode
            // switches aren't disabled out from under an open overlay.
            nint fg = Native.GetForegroundWindow();
            if (!IsCandidate(fg)) return _lastExternal;
            return Native.Root(fg);
        }

        private static bool IsCandidate(nint h)
        {
            return h != IntPtr.Zero && !Native.IsOwnWindow(h) && !Native.IsShellWindow(Native.Root(h));
        }

        /// <summary>Zapne/vypne konkrétní lištu. Zapnutí potřebuje aktivní cílové okno; lišta pojmenovaného
        /// profilu se zapne jen v okně svého programu.</summary>
        public void SetRuler(RulerForm r, bool on, bool fromHandle = false)
        {
            RulerSet s = r.Set;
            if (on && !r.St.Enabled) { r.RaiseStateChanged(); return; }   // jinak se rozsvítí když to je zakázané

            if (on)
            {
                nint t = CurrentContext();
                // Zero means no external window has been in front since start.
                if (t == IntPtr.Zero || !Native.IsWindow(t))
                {
                    _tray.ShowBalloonTip(3000, L.T("app.name"), L.T("msg.activateFirst"), ToolTipIcon.Info);
                    r.RaiseStateChanged();
                    return;
                }
                // A named profile's ruler may be switched on only over a window of its own
                // process.
                if (!s.P.IsDefault && Native.ProcessName(t) != s.P.Process)
                {
                    _tray.ShowBalloonTip(3000, L.T("app.name"), string.Format(L.T("msg.wrongProgram"), s.P.Process), ToolTipIcon.Info);
                    r.RaiseStateChanged();
                    return;
                }
                // Nastavit target PŘED RulerOn + EnsureInsideTarget: Place pak anchorne na tuhle (= správnou)
                // app, ne na poslední externí (která je při startu na pozadí někdy špatná → WM_SIZE flash).
                if (s.Target != t)
                {
                    s.Target = t;
                    RulerForm other = r.Horizontal ? s.V : s.H;   // posunout, pokud druhá lišta nebude sedět
                    if (other.RulerOn) other.EnsureInsideTarget();
                    if (r.RulerOn) r.RaiseStateChanged();   // already on: the pages show the new window
                }

                r.SetOn(true);
                EdgeHandle host = r.Horizontal ? _side : _top;
                if (fromHandle && host.Visible && ReferenceEquals(host.Ruler, r))     // poloha podle páky
                    r.SetScreenPos(host.Center);
                r.EnsureInsideTarget();
            }
            else
            {
                r.SetOn(false);
            }
            Tick(null, EventArgs.Empty);    //Pokud se zhasíná, zhasne se to rovnou a nečeká se na další tik
        }

        private void ToggleShade()
        {
            if (!Pro) return;
            Profile p = _active.P;
            p.ShadeOn = !p.ShadeOn;
            // Shade needs a lit ruler. H is used unless H is disabled in cross mode, where a V
            // band alone can be shaded.
            if (p.ShadeOn && !_active.AnyOn) SetRuler(p.H.Enabled || !p.ShadeCross ? _active.H : _active.V, true);   // stín potřebuje zapnutou lištu
            S.RaiseChanged();
            if (_settings != null && !_settings.IsDisposed) _settings.ReloadValues();
        }

        private void OnSettingsChanged()
        {
            if (_exiting) return;   // setter Changed zvednutý během Exit() nikdy znovu nerozšíří na lištu
            foreach (RulerSet s in _sets.Values)
            {
                s.H.ApplyStyle();   // (i skrytá — nastaví se pro příští cíl)
                s.V.ApplyStyle();
            }
            Tick(null, EventArgs.Empty);
        }
        #endregion

        #region loop for updates
        private void Tick(object sender, EventArgs e)
        {
            if (_exiting) return;
            // Tažení páky mohlo skončit jinou cestou (ztráta capture); ukončit ho, aby páka nezůstala viset.
            foreach (EdgeHandle h in new[] { _top, _side })
                if (h.Dragging && !h.Capture) h.EndDrag();

            nint fg = Native.GetForegroundWindow();
            bool ownFg = Native.IsOwnWindow(fg);
            nint fgRoot = Native.Root(fg);
            if (IsCandidate(fg)) _lastExternal = fgRoot;
            // With our own or a shell window in front, the context stays on the last external
            // window.
            nint ctx = IsCandidate(fg) ? fgRoot : _lastExternal;
            _ctx = ctx;

            Profile pf = S.FindForProcess(Native.ProcessName(ctx), Pro);
            RulerSet set = SetFor(pf);
            // The handles are not rebound mid-drag, so the dragged ruler stays the one under the
            // handle.
            if (!ReferenceEquals(set, _active) && !_top.Dragging && !_side.Dragging)
            {
                _active = set;
                _top.Bind(_active.V);
                _side.Bind(_active.H);
            }

            Point cur = Cursor.Position;
            // This loops over a snapshot, so a change to _sets during the loop cannot break the
            // enumeration.
            foreach (RulerSet s in new List<RulerSet>(_sets.Values))
            {
                Profile p = s.P;
                // Without Pro, only the default profile's rulers may stay on.
                bool gated = Pro || p.IsDefault;
                foreach (RulerForm r in new[] { s.H, s.V })
                    if (r.RulerOn && (!gated || !r.St.Enabled)) r.SetOn(false);
                // A closed target switches off both rulers of its set.
                if (s.AnyOn && !Native.IsWindow(s.Target)) { s.H.SetOn(false); s.V.SetOn(false); }
                if (!s.AnyOn) { s.HideAll(); continue; }

                bool draggingIt = (_top.Dragging && _top.Ruler != null && ReferenceEquals(_top.Ruler.Set, s))
                               || (_side.Dragging && _side.Ruler != null && ReferenceEquals(_side.Ruler.Set, s));
                // Sada se kreslí jen nad svým viditelným cílem (v popředí, za vlastním oknem nebo při tažení její páky).
                bool tracking = ((fgRoot == s.Target) || (ownFg && _lastExternal == s.Target) || draggingIt)
                                && !Native.IsIconic(s.Target) && Native.IsWindowVisible(s.Target);
                if (!tracking || !Native.TryGetRect(s.Target, out Rectangle scr))
                {
                    s.HideAll();
                    continue;
                }

                // A ruler that follows the cursor is made click-through so it never catches the
                // clicks it moves under.
                bool followH = Pro && p.FollowH && s.H.RulerOn;
                bool followV = Pro && p.FollowV && s.V.RulerOn;
                s.H.ForceClickThrough = followH;
                s.H.SyncClickThrough();
                s.V.ForceClickThrough = followV;
                s.V.SyncClickThrough();
                // nesledovat kurzor při tažení páky ani u pák a hran monitoru
                if (scr.Contains(cur) && !draggingIt && !NearHandles(cur))
                {
                    if (followH) { if (s.H.ScreenPos != cur.Y) s.H.SetScreenPos(cur.Y); }
                    if (followV) { if (s.V.ScreenPos != cur.X) s.V.SetScreenPos(cur.X); }
                }

                bool hOn = s.H.Place();
                bool vOn = s.V.Place();
                // Shade is dropped while one of our windows is in front. In cross mode a lit V
                // band alone is enough.
                bool shadeOn = Pro && p.ShadeOn && !ownFg && (hOn || (p.ShadeCross && vOn));
                // In this mode the bright band stands in for the ruler, so the ruler itself is
                // hidden.
                bool highlight = shadeOn && p.ShadeHideRuler;
                if (shadeOn)
                {
                    List<Rectangle> bright = new List<Rectangle>();
                    if (hOn) bright.Add(s.H.Band);
                    if (p.ShadeCross && vOn) bright.Add(s.V.Band);
                    s.Shade.UpdateShade(scr, bright, p.ShadeColor, p.ShadeOpacityPct);
                }
                else s.Shade.HideShade();
                if (hOn && !highlight) s.H.ShowRuler(); else s.H.HideRuler();
                if (vOn && !highlight) s.V.ShowRuler(); else s.V.HideRuler();
            }
            UpdateHandle(_top, ref _topIdle);
            UpdateHandle(_side, ref _sideIdle);
            // Topmost is re-applied every tick so a newly raised window cannot cover a visible
            // handle.
            if (_top.Visible) Native.BringTopmost(_top.Handle);
            if (_side.Visible) Native.BringTopmost(_side.Handle);
        }

        /// Hover guard: don't move a following ruler while the cursor is at a handle or a monitor edge.
        private bool NearHandles(Point p)
        {
            foreach (EdgeHandle h in new[] { _top, _side })
                if (h.Visible)
                {
                    Rectangle hb = h.Bounds;
                    // A 12 px margin around each visible handle.
                    hb.Inflate(12, 12);
                    if (hb.Contains(p)) return true;
                }
            Rectangle me = Screen.FromPoint(p).Bounds;   // same clearance from any seam/corner of its own monitor
            // The first pixel row at the top, the first two columns at the left and the last two
            // at the right count as the edge. The bottom is not guarded.
            return p.Y <= me.Top + 1 || p.X <= me.Left + 1 || p.X >= me.Right - 2;
        }

        private static bool OnAnyScreen(Point p)
        {
            foreach (Screen sc in Screen.AllScreens) if (sc.Bounds.Contains(p)) return true;
            return false;
        }

        /// Střed páky: poloha její lišty, pokud je zapnutá v aktuálním okně a leží na tomto monitoru,
        /// jinak uložený poměr délky monitoru.
        private int DesiredCenter(EdgeHandle h, Rectangle scr)
        {
            int a0 = h.ForVertical ? scr.Left : scr.Top;
            int len = h.ForVertical ? scr.Width : scr.Height;
            RulerForm r = h.Ruler;
            if (r != null && r.RulerOn && r.Set.Target == _ctx
                && r.Band.IntersectsWith(scr) && r.ScreenPos is int sp && sp >= a0 && sp < a0 + len)
                return sp;
            // Example: fraction 0.25 on a monitor with Left 1920 and width 1920 gives a center at
            // 2400.
            return a0 + (int)((h.ForVertical ? S.HandleFracTop : S.HandleFracSide) * len);
        }

        private void OnHandleDragFinished(EdgeHandle h)
        {
            Rectangle scr = h.Scr;
            int a0 = h.ForVertical ? scr.Left : scr.Top;
            // At least 1, so a zero-sized rect cannot divide by zero.
            int len = Math.Max(1, h.ForVertical ? scr.Width : scr.Height);
            // Example: center 2400 on a monitor at 1920 with width 1920 stores 0.25. DesiredCenter
            // maps it back on whichever monitor the handle appears.
            double frac = (double)(h.Center - a0) / len;
            if (h.ForVertical) S.HandleFracTop = frac; else S.HandleFracSide = frac;
            S.Save();
        }

        /// <summary>
        /// Páka u hrany monitoru: ukáže se, když kurzor dojde na vnější hranu (mimo rohy),
        /// a zmizí, když kurzor není u hrany ani nad pákou déle než HideAfterTicks tiků.
        /// </summary>
        private void UpdateHandle(EdgeHandle h, ref int idle)
        {
            RulerForm r = h.Ruler;
            if (r == null || !r.St.Enabled) { if (h.Visible) h.Hide(); return; }
            // While dragging, the drag owns the handle's position and the handle never times out.
            if (h.Dragging) { idle = 0; return; }

            Point cur = Cursor.Position;
            Rectangle scr = Screen.FromPoint(cur).Bounds;
            Edge wantEdge = Edge.Top;
            bool stay;
            if (h.ForVertical)   // vertikální lišta → páka na HORNÍ hraně
            {
                // The cursor must sit on the top row, with no monitor above that point (an outer
                // edge, not a seam), and more than Corner px from either corner.
                stay = cur.Y <= scr.Top && cur.X > scr.Left + Corner && cur.X < scr.Right - Corner
                       && !OnAnyScreen(new Point(cur.X, cur.Y - 1));
            }
            else                 // horizontální ± nastaví se na bok (LEFT/RIGHT)
            {
                bool lCand = cur.X <= scr.Left && cur.Y > scr.Top + Corner && cur.Y < scr.Bottom - Corner
                             && !OnAnyScreen(new Point(cur.X - 1, cur.Y));
                // Right is exclusive, so Right - 1 is the last column the cursor can reach.
                bool rCand = cur.X >= scr.Right - 1 && cur.Y > scr.Top + Corner && cur.Y < scr.Bottom - Corner
                             && !OnAnyScreen(new Point(cur.X + 1, cur.Y));
                stay = lCand || rCand;
                wantEdge = rCand ? Edge.Right : Edge.Left;
            }

            Rectangle hb = h.Bounds;
            // A 6 px margin, so moving toward the handle keeps it alive.
            hb.Inflate(6, 6);
            bool hoverVis = h.Visible && hb.Contains(cur);

            // The handle moves when it was hidden or the cursor reached another monitor or the
            // other side.
            if (stay && (!h.Visible || h.Scr != scr || h.Edge != wantEdge))
            {
                h.PlaceAt(DesiredCenter(h, scr), scr, wantEdge);
                h.ShowHandle();
                idle = 0;
            }
            else if (stay || hoverVis)
                idle = 0;
            else if (h.Visible && ++idle > HideAfterTicks)
            {
                h.Hide();
                return;
            }

            if (h.Visible) h.PlaceAt(DesiredCenter(h, h.Scr), h.Scr, h.Edge);  // okno se mohlo zatím přemístit (reset/Ctrl+alt+Šipky)
        }
        #endregion

        #region Global hotkeys
        public void ApplyHotkeys()
        {
            // Everything is unregistered first, so re-applying after a change cannot fail on ids
            // still held, and Free ends with none.
            foreach (Tuple<int, uint, uint, string> def in Hotkeys) Native.UnregisterHotKey(_hk.Handle, def.Item1);
            _hotkeyFailures.Clear();
            if (!Pro || !S.HotkeysEnabled) return;   // free / disabled in settings → no global hotkeys
            // Letter keys carry 0x4000 (MOD_NOREPEAT), so holding fires once. Arrow keys lack it,
            // so holding repeats the step. A key held by another program is only listed in
            // _hotkeyFailures.
            foreach (Tuple<int, uint, uint, string> def in Hotkeys)
                if (!Native.RegisterHotKey(_hk.Handle, def.Item1, def.Item2, def.Item3)) _hotkeyFailures.Add(def.Item4);
        }

        private void OnHotkey(int id)
        {
            if (!Pro) return;   // paid feature; registration is already gated, this guards a queued message
            RulerSet s = _active;
            Profile p = s.P;
            switch (id)
            {
                case 1: SetRuler(s.H, !s.H.RulerOn); break;
                case 2: SetRuler(s.V, !s.V.RulerOn); break;
                case 3: ToggleShade(); break;
                case 4:
                    p.FollowH = !p.FollowH;     // sledování kurzoru vodorovnou lištou
                    if (p.FollowH && !s.H.RulerOn) SetRuler(s.H, true);
                    S.RaiseChanged();
                    if (_settings != null && !_settings.IsDisposed) _settings.ReloadValues();
                    break;
                case 5: s.H.MoveBy(-p.StepPx); break;   // šipky posouvají lišty o krok profilu
                case 6: s.H.MoveBy(+p.StepPx); break;
                case 7: s.V.MoveBy(-p.StepPx); break;
                case 8: s.V.MoveBy(+p.StepPx); break;
            }
        }
        private sealed class HotkeyWindow : NativeWindow
        {
            public event Action<int> Pressed;
            public HotkeyWindow() { CreateHandle(new CreateParams { Caption = "" }); }
            protected override void WndProc(ref Message m)
            {
                // 0x0312 is WM_HOTKEY; WParam carries the id given to RegisterHotKey.
                if (m.Msg == 0x0312) { var ev = Pressed; if (ev != null) ev((int)m.WParam); }
                base.WndProc(ref m);
            }
        }
        #endregion

        #region update
        private void AutoCheckUpdates()
        {
            if (!S.AutoUpdate || _exiting) return;
            if ((DateTime.UtcNow - S.LastUpdateCheckUtc).TotalHours < 24) return;  // nejvýš jednou za 24 h
            Updater.CheckAsync(_ui, (info, err) => {
                // After an error the timestamp is set 23 h back, so the hourly timer tries again
                // about an hour later instead of a day later.
                S.LastUpdateCheckUtc = err == null ? DateTime.UtcNow : DateTime.UtcNow.AddHours(-23);
                S.Save();
                if (info == null) return;   // probíhá chyba — neotvírat nic náhodně
                ApplyRevoked(info.Revoked);
                if (info.IsNewer && info.VersionText != S.SkipVersion) ShowUpdate(info, false);
            });
        }

        /// <summary>Result of the explicit "Check for updates" button (says when there is
        /// nothing new — a button that does nothing reads as broken).</summary>
        public void CheckUpdatesNow(Action<string> status)
        {
            status(L.T("upd.checking"));
            Updater.CheckAsync(_ui, (info, err) =>
            {
                // A failed manual check leaves the timestamp alone, so the daily auto check still
                // runs.
                if (err != null) { status(L.T("upd.failed") + " (" + err + ")"); return; }
                S.LastUpdateCheckUtc = DateTime.UtcNow;
                S.Save();
                ApplyRevoked(info.Revoked);
                if (!info.IsNewer) { status(string.Format(L.T("upd.latest"), Updater.Current)); return; }
                status(""); ShowUpdate(info, true);     // explicit request → the dialog reappears on purpose
            });
        }

        private void ShowUpdate(Updater.Info info, bool manual)
        {
            if (_exiting) return;
            // One update window at a time; an automatic result never steals focus from an open
            // one.
            if (_updForm != null && !_updForm.IsDisposed) { if (manual) _updForm.Activate(); return; }
            _updForm = new UpdateForm(info, S, Exit, manual);
            _updForm.Show();
            if (manual) Native.ForceForeground(_updForm.Handle);
        }

        private void ApplyRevoked(IEnumerable<uint> revoked)
        {
            if (revoked == null) return;
            // Only persist an actual change: the auto check runs every 24 h, and an empty list from
            // a missing/transient API response must not rewrite the settings on every check.
            bool changed = false;
            // Add reports whether the serial was new. `|=` keeps the loop going over every entry,
            // not stopping at the first new one.
            foreach (uint s in revoked) changed |= S.Revoked.Add(s);
            if (!changed) return;
            S.Save();
            if (_license != null && S.IsRevoked(_license.Serial))       // this machine's key was revoked → back to FREE
            {
                _license = null;
                ApplyHotkeys();
                if (_settings != null && !_settings.IsDisposed) RebuildSettings(0);   // drop stale PRO/expiry limits
            }
        }
        #endregion

        #region license
        /// <summary>Klíč naposledy odebraný přes RemoveLicense.</summary>
        public string RemovedKey { get; private set; }

        /// Accepts the full activation link or the bare key, whatever will be pasted.
        public bool ActivateLicense(string key)
        {
            // The full link and the bare key both reduce to the key here.
            key = License.Extract(key);
            License.Info info;
            if (!License.TryParse(key, out info)) return false;
            // Reject a key whose serial is already revoked (cached, or pinned since last check) —
            // bad/expired/revoked keys must not silently become the activation result.
            if (S.IsRevoked(info.Serial)) return false;
            _license = info;
            S.LicenseKey = key;
            S.Save();
            ApplyHotkeys();
            return true;
        }

        /// Activation through a link. From the single-instance message handler, so any click goes to
        /// the UI thread. Pasting the same key again changes nothing; replacing a licence or a
        /// rejected key explain themselves so as not to seem "silently ignored".
        private void ActivateFromLink(string key)
        {
            string k = License.Extract(key);
            // An empty key, or the key already active, only opens settings.
            if (string.IsNullOrEmpty(k) || (Pro && k == S.LicenseKey)) { ShowSettings(); return; }   // prázdný nebo už aktivní klíč

            License.Info info;
            if (Pro && License.TryParse(k, out info) && !S.IsRevoked(info.Serial))      // výměnu platné licence nechat potvrdit
            {
                ShowSettings();
                string ask = string.Format(L.T("lic.replaceAsk"),
                                           _license.Serial, info.Serial,
                                           string.IsNullOrEmpty(info.Owner) ? "—" : info.Owner);
                // The default button is No, so a stray Enter keeps the current licence.
                if (MessageBox.Show(_settings, ask, L.T("app.name"),
                                  MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                                  MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            if (ActivateLicense(k))
            {
                // The form is rebuilt so Pro limits apply, and it stays on the profile the user
                // had open.
                RebuildSettings(_settings != null && !_settings.IsDisposed ? _settings.CurrentProfileId : 0);
                MessageBox.Show(_settings, L.T("lic.thanks"), L.T("app.name"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                ShowSettings();
                MessageBox.Show(_settings, L.T(IsRevokedKey(k) ? "lic.revoked" : "lic.bad"), L.T("app.name"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// Consume a pending activation key file: read it, delete it, then activate its content.
        private void ActivateFromLinkFile()
        {
            string key;
            try
            {
                // The file is deleted before activation, so a rejected key is not offered again on
                // the next show.
                if (!System.IO.File.Exists(LinkKeyFile)) return;
                key = System.IO.File.ReadAllText(LinkKeyFile);
                System.IO.File.Delete(LinkKeyFile);
            }
            catch { return; }
            ActivateFromLink(key);
        }

        /// Whether this pasted key is one the revocation list says must not activate — used to
        /// explain a rejection instead of leaving the click silently ignored.
        public bool IsRevokedKey(string key)
        {
            License.Info info;
            return License.TryParse(License.Extract(key), out info) && S.IsRevoked(info.Serial);
        }

        public void RemoveLicense()
        {
            // The removed key is kept so it can be offered back after removal.
            RemovedKey = S.LicenseKey;
            _license = null;
            S.LicenseKey = "";
            S.Save();
            ApplyHotkeys();     // PRO hotkeys are unregistered, back to FREE
        }
        #endregion

        #region settings & tray
        public void ShowSettings()
        {
            // A closed form is recreated on the active profile.
            if (_settings == null || _settings.IsDisposed) _settings = new SettingsForm(this, _active.P.Id);
            _settings.Show();
            // Show alone leaves a minimized form minimized.
            if (_settings.WindowState == FormWindowState.Minimized) _settings.WindowState = FormWindowState.Normal;
            _settings.RefreshRulerState();
            Native.ForceForeground(_settings.Handle);   // for silent/in-tray starts
            _settings.Activate();
        }

        /// Znovu sestaví formulář nastavení na stejném místě (např. po změně licence) a vybere daný profil;
        /// starý formulář zavře.
        public void RebuildSettings(int selectProfileId)
        {
            var old = _settings;
            // The new form opens where the old one was; with no old form it uses its default
            // position.
            Point? loc = (old == null || old.IsDisposed) ? (Point?)null : old.Location;
            _settings = new SettingsForm(this, selectProfileId);
            if (loc != null) { _settings.StartPosition = FormStartPosition.Manual; _settings.Location = loc.Value; }
            if (old != null && !old.IsDisposed) { old.AllowClose = true; old.Close(); }
            ShowSettings();
        }

        /// <summary>Already-open windows cache their texts - re-apply them when the language setting
        /// changes.</summary>
        public void LanguageChanged()
        {
            L.Lang = S.Language;
            BuildTrayMenu();
            _top.UpdateTexts();
            _side.UpdateTexts();
        }

        public void HideToTray()
        {
            if (_settings != null && !_settings.IsDisposed) _settings.Hide();
            // The tray hint is shown only once per settings file.
            if (!S.TrayHintShown)
            {
                _tray.ShowBalloonTip(4000, L.T("msg.trayTitle"), L.T("msg.trayText"), ToolTipIcon.Info);
                S.TrayHintShown = true;
                S.Save();
            }
        }

        public void Exit()
        {
            // Exit can arrive both from the tray menu and through the exit signal; the second call
            // does nothing.
            if (_exiting) return;
            _exiting = true;
            _timer.Stop();
            if (_updTimer != null) _updTimer.Stop();
            S.Changed -= OnSettingsChanged;   // no further handler work on a settings change while exiting
            foreach (Tuple<int, uint, uint, string> def in Hotkeys) Native.UnregisterHotKey(_hk.Handle, def.Item1);
            S.Save();
            _tray.Visible = false;
            _tray.Dispose();
            if (_settings != null && !_settings.IsDisposed) { _settings.AllowClose = true; _settings.Close(); }
            foreach (RulerSet s in _sets.Values) s.Dispose();
            _top.Close();
            _side.Close();
            _hk.ReleaseHandle();   // the process ends here; Mono cannot DestroyHandle a plain NativeWindow
            ExitThread();
        }
        #endregion
    }
}
