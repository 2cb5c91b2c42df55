/*
 * Builds the settings page for one profile and writes every edit straight into that Profile
 * object. ProfilePage holds two RulerColumn panels bound to the profile's H and V styles, a Pro
 * group, and a preview panel; every edit passes through OnChanged, which raises the settings
 * change, repaints the preview and refreshes the rulers' run state. Controls are filled from the
 * model by LoadValues with a _loading flag set, so their change events do not write half-loaded
 * values back. Preview.Draw paints a sample grid, an optional dimming region, then each enabled
 * ruler blended at its own opacity. The page listens to the ruler set's StateChanged events and
 * unsubscribes when disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenRuler
{
    /// <summary>Settings page for one profile: name + process, H/V columns, Pro options, preview.</summary>
    internal sealed class ProfilePage : Panel
    {
        private readonly IHost _host;
        /// <summary>
        /// The profile being edited; controls write into it directly, with no separate copy to
        /// commit or cancel.
        /// </summary>
        private readonly Profile _p;
        private readonly SettingsForm _form;
        /// <summary>
        /// The live ruler pair the host keeps for this profile; its RulerOn state, not the stored
        /// profile, drives the "Show now" checkboxes.
        /// </summary>
        private readonly RulerSet _set;
        private readonly RulerColumn _colH, _colV;
        private readonly Panel _preview;
        private readonly TextBox _name, _proc;
        private readonly CheckBox _shade, _hideRuler, _followH, _followV;
        private readonly RadioButton _rRow, _rCross;
        private readonly TrackBar _dim;
        private readonly Label _dimLbl;
        private readonly Button _shadeColor;
        private readonly NumericUpDown _step;
        /// <summary>
        /// True while LoadValues pushes model values into controls, so ApplyPro ignores the change
        /// events this causes.
        /// </summary>
        private bool _loading;

        public ProfilePage(IHost host, Profile p, SettingsForm form)
        {
            _host = host;
            _p = p;
            _form = form;
            _set = host.SetFor(p);
            Settings S = host.S;

            // Header: name and process (not for the Default profile).
            if (p.IsDefault)
            {
                // The Default profile gets only an info label, so _name and _proc stay null;
                // everything that touches them is wired only in the else branch.
                Controls.Add(new Label { Text = L.T("profile.defaultInfo"), Location = new Point(8, 10), Size = new Size(608, 20) });
            }
            else
            {
                Controls.Add(new Label { Text = L.T("profile.name"), Location = new Point(8, 11), AutoSize = true });
                _name = new TextBox { Location = new Point(84, 8), Width = 150, Text = p.Name };
                Controls.Add(_name);
                Controls.Add(new Label { Text = L.T("profile.process"), Location = new Point(246, 11), AutoSize = true });
                _proc = new TextBox { Location = new Point(330, 8), Width = 120, Text = p.Process };
                Controls.Add(_proc);
                Button pick = new Button { Text = L.T("profile.pick"), Location = new Point(456, 6), Size = new Size(160, 26) };
                Controls.Add(pick);

                // The name is committed on every keystroke, trimmed, with the tab title updated
                // and settings saved each time; an empty name is accepted.
                _name.TextChanged += delegate { p.Name = _name.Text.Trim(); _form.UpdateTabTitle(p); S.Save(); };
                // The process name is applied on focus loss rather than per keystroke, so partly
                // typed names are not committed.
                _proc.LostFocus += delegate { ApplyProcess(_proc.Text); };   // also when the window is left or hidden
                pick.Click += delegate
                {
                    string proc, title;
                    // Pick returns false when nothing was chosen, leaving the process unchanged;
                    // the window title is not used here.
                    if (WindowPicker.Pick(_form, out proc, out title))
                    {
                        _proc.Text = proc;
                        ApplyProcess(proc);
                    }
                };
            }

            // Columns
            _colH = new RulerColumn(p.H, L.T("col.h"), L.T("col.useH"), L.T("col.otherV"))
            {
                Location = new Point(8, 38),
                Size = new Size(300, 344)
            };
            _colV = new RulerColumn(p.V, L.T("col.v"), L.T("col.useV"), L.T("col.otherH"))
            {
                Location = new Point(316, 38),
                Size = new Size(300, 344)
            };
            Controls.Add(_colH);
            Controls.Add(_colV);
            // Both columns report edits through the page's single OnChanged path.
            _colH.Changed += OnChanged;
            _colV.Changed += OnChanged;
            // Copying overwrites the other style in the model, then reloads that column's
            // controls, which would otherwise keep showing the old values.
            _colH.CopyRequested += delegate { p.V.CopyFrom(p.H); _colV.LoadValues(); OnChanged(); };
            _colV.CopyRequested += delegate { p.H.CopyFrom(p.V); _colH.LoadValues(); OnChanged(); };
            // "Show now" switches the running ruler through the host instead of changing the
            // profile; the checkbox is later brought back in line by RefreshRulerState.
            _colH.ShowNowChanged += delegate(bool on) { _host.SetRuler(_set.H, on, false); };
            _colV.ShowNowChanged += delegate(bool on) { _host.SetRuler(_set.V, on, false); };

            // Pro group (spotlight, follow, step)
            GroupBox pro = new GroupBox
            {
                Text = L.T("pro.group") + (host.Pro ? "" : "  — " + L.T("pro.locked")),
                Location = new Point(8, 388),
                Size = new Size(608, 142),
                Enabled = host.Pro
            };
            // Without Pro the whole group is disabled and titled as locked, but LoadValues still
            // fills its controls, so stored values stay visible.
            Controls.Add(pro);

            _shade = new CheckBox { Text = L.T("pro.shade"), Location = new Point(12, 22), AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            _rRow = new RadioButton { Text = L.T("pro.shadeRow"), Location = new Point(150, 22), AutoSize = true };
            _rCross = new RadioButton { Text = L.T("pro.shadeCross"), Location = new Point(330, 22), AutoSize = true };
            pro.Controls.AddRange(new Control[] { _shade, _rRow, _rCross });

            pro.Controls.Add(new Label { Text = L.T("pro.dim"), Location = new Point(12, 54), AutoSize = true });
            // The dim range is 10–95 percent; LoadValues clamps the stored value into it because
            // TrackBar.Value rejects values outside Minimum..Maximum.
            _dim = new TrackBar { Location = new Point(100, 48), Width = 150, Minimum = 10, Maximum = 95, TickFrequency = 10, SmallChange = 5, LargeChange = 10, AutoSize = false, Height = 30 };
            _dimLbl = new Label { Location = new Point(252, 54), AutoSize = true };
            pro.Controls.Add(_dim);
            pro.Controls.Add(_dimLbl);
            pro.Controls.Add(new Label { Text = L.T("pro.shadeColor"), Location = new Point(300, 54), AutoSize = true });
            _shadeColor = new Button { Location = new Point(374, 49), Size = new Size(44, 26), FlatStyle = FlatStyle.Flat };
            pro.Controls.Add(_shadeColor);
            _hideRuler = new CheckBox { Text = L.T("pro.hideRuler"), Location = new Point(428, 53), AutoSize = true };
            pro.Controls.Add(_hideRuler);

            _followH = new CheckBox { Text = L.T("pro.followH"), Location = new Point(12, 86), AutoSize = true };
            _followV = new CheckBox { Text = L.T("pro.followV"), Location = new Point(306, 86), AutoSize = true };
            pro.Controls.Add(_followH);
            pro.Controls.Add(_followV);

            pro.Controls.Add(new Label { Text = L.T("pro.step"), Location = new Point(12, 114), AutoSize = true });
            // Step size in pixels, 1–500, clamped the same way on load.
            _step = new NumericUpDown { Location = new Point(250, 111), Width = 60, Minimum = 1, Maximum = 500 };
            pro.Controls.Add(_step);

            // Preview
            Controls.Add(new Label { Text = L.T("preview"), Location = new Point(626, 10), AutoSize = true });
            _preview = new DoubleBufferedPanel { Location = new Point(626, 30), Size = new Size(380, 500), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            // The paint handler reads _p and the settings on every paint, so an Invalidate is
            // enough to show any edit.
            _preview.Paint += delegate(object o, PaintEventArgs e) { Preview.Draw(e.Graphics, _preview.ClientRectangle, _p, S, host.Pro); };
            Controls.Add(_preview);

            // Filled before the Pro handlers below are attached, so the initial load raises no
            // ApplyPro at all.
            LoadValues();

            // One shared handler: ApplyPro copies all Pro controls back each time, whichever one
            // changed.
            EventHandler opt = delegate { ApplyPro(); };
            _shade.CheckedChanged += opt;
            _rRow.CheckedChanged += opt;
            _rCross.CheckedChanged += opt;
            _dim.ValueChanged += opt;
            _hideRuler.CheckedChanged += opt;
            _followH.CheckedChanged += opt;
            _followV.CheckedChanged += opt;
            _step.ValueChanged += opt;
            _shadeColor.Click += delegate
            {
                // Cancelling leaves the profile untouched; on OK the new colour is stored and
                // LoadValues repaints the swatch button.
                ColorDialog cd = new ColorDialog { Color = _p.ShadeColor, FullOpen = true };
                using (cd)
                {
                    if (cd.ShowDialog(this) == DialogResult.OK)
                    {
                        _p.ShadeColor = cd.Color;
                        LoadValues();
                        OnChanged();
                    }
                }
            };

            // External ruler toggles reach the page through these events; the immediate call sets
            // the initial state, and Detach on Disposed stops events reaching a disposed page.
            _set.H.StateChanged += RefreshRulerState;
            _set.V.StateChanged += RefreshRulerState;
            RefreshRulerState();
            Disposed += delegate { Detach(); };
        }

        /// <summary>
        /// Normalises the process name: trim, lower-case, drop a trailing ".exe", so "  Notepad.EXE
        /// " becomes "notepad". An empty result, including plain ".exe", restores the previous
        /// value in the box and changes nothing.
        /// </summary>
        private void ApplyProcess(string text)
        {
            string v = (text ?? "").Trim().ToLowerInvariant();
            if (v.EndsWith(".exe")) v = v.Substring(0, v.Length - 4);
            if (v.Length == 0) { _proc.Text = _p.Process; return; }
            _p.Process = v;
            _proc.Text = v;
            // Only the settings are notified; the preview does not depend on the process name.
            _host.S.RaiseChanged();
        }

        /// <summary>Load profile settings into the controls; suppressing writes.</summary>
        public void LoadValues()
        {
            _loading = true;
            _colH.LoadValues();
            _colV.LoadValues();
            _shade.Checked = _p.ShadeOn;
            _rRow.Checked = !_p.ShadeCross;
            _rCross.Checked = _p.ShadeCross;
            // Clamped for the trackbar while the label shows the raw stored value, so a stored 5
            // shows the slider at 10 and the label "5 %".
            _dim.Value = Math.Max(_dim.Minimum, Math.Min(_dim.Maximum, _p.ShadeOpacityPct));
            _dimLbl.Text = _p.ShadeOpacityPct + " %";
            _shadeColor.BackColor = _p.ShadeColor;
            _hideRuler.Checked = _p.ShadeHideRuler;
            _followH.Checked = _p.FollowH;
            _followV.Checked = _p.FollowV;
            _step.Value = Math.Max(_step.Minimum, Math.Min(_step.Maximum, _p.StepPx));
            _loading = false;
            // Repaints after the flag is cleared so the preview reflects the loaded values.
            _preview.Invalidate();
        }

        private void ApplyPro()
        {
            if (_loading) return;
            _p.ShadeOn = _shade.Checked;
            // Only the cross button is read; the two radio buttons share one container, so row
            // mode is implied when cross is off.
            _p.ShadeCross = _rCross.Checked;
            // Any Pro edit stores the trackbar's value, so an out-of-range stored opacity is
            // replaced by the clamped one at that point.
            _p.ShadeOpacityPct = _dim.Value;
            _dimLbl.Text = _p.ShadeOpacityPct + " %";
            _p.ShadeHideRuler = _hideRuler.Checked;
            _p.FollowH = _followH.Checked;
            _p.FollowV = _followV.Checked;
            _p.StepPx = (int)_step.Value;
            OnChanged();
        }

        /// <summary>
        /// Common path after every model edit: notify settings, repaint the preview, resync the run
        /// state.
        /// </summary>
        private void OnChanged()
        {
            _host.S.RaiseChanged();
            _preview.Invalidate();
            RefreshRulerState();
        }

        public void RefreshRulerState()
        {
            // Guards against StateChanged events that arrive after the page was disposed.
            if (IsDisposed) return;
            // Both columns show the same target window title, and only while their ruler is on.
            _colH.SetRunState(_set.H.RulerOn, _set.H.RulerOn ? Native.Title(_set.Target) : "");
            _colV.SetRunState(_set.V.RulerOn, _set.V.RulerOn ? Native.Title(_set.Target) : "");
        }

        /// <summary>Unsubscribe from host events (when the page is closed).</summary>
        public void Detach()
        {
            _set.H.StateChanged -= RefreshRulerState;
            _set.V.StateChanged -= RefreshRulerState;
        }
    }

    /// <summary>Draws the preview with rulers.</summary>
    internal static class Preview
    {
        public static void Draw(Graphics g, Rectangle rc, Profile p, Settings s, bool pro)
        {
            g.Clear(Color.White);
            using (Pen gp = new Pen(Color.FromArgb(210, 210, 210)))
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(242, 242, 242)))
            using (SolidBrush ink = new SolidBrush(Color.FromArgb(90, 90, 90)))
            using (Font f = new Font("Segoe UI", 8f))
            {
                // sq is the sample column width and rh the row height in pixels.
                const int sq = 74, rh = 20;
                g.FillRectangle(bg, 0, 0, rc.Width, rh);
                // A fixed seed yields the same numbers on every repaint, so the sample cells do
                // not change each time the preview is redrawn.
                Random rng = new Random(7);
                for (int i = 0; i * rh < rc.Height; i++)
                {
                    g.DrawLine(gp, 0, i * rh, rc.Width, i * rh);
                    for (int col = 0; col * sq < rc.Width; col++)
                    {
                        // Row 0 holds column letters and other rows hold random numbers with group
                        // separators; a 380-pixel-wide panel gives columns at 0, 74, …, 370,
                        // lettered A–F.
                        string t = i == 0 ? ((char)('A' + col)).ToString() : rng.Next(100, 99999).ToString("N0");
                        g.DrawString(t, f, ink, col * sq + 4, i * rh + 3);
                    }
                }
                // Vertical grid lines use the same col * sq steps as the text.
                for (int col = 0; col * sq < rc.Width; col++) g.DrawLine(gp, col * sq, 0, col * sq, rc.Height);
            }

            // Thickness is capped at 120 so a band stays inside the preview; a 30-pixel H ruler
            // centred at y 190 covers y 175–205.
            int hT = Math.Min(p.H.Thickness, 120), vT = Math.Min(p.V.Thickness, 120);
            Rectangle hBand = new Rectangle(0, 190 - hT / 2, rc.Width, hT);
            Rectangle vBand = new Rectangle(185 - vT / 2, 0, vT, rc.Height);

            bool hOn = p.H.Enabled, vOn = p.V.Enabled;

            // Spotlight preview (in Pro and when spotlight is on)
            bool shade = pro && p.ShadeOn && (hOn || (p.ShadeCross && vOn));
            if (shade)
            {
                // Dims the whole preview except the enabled bands; 50 % opacity gives alpha 50 *
                // 255 / 100 = 127.
                using (Region dim = new Region(rc))
                {
                    if (hOn) dim.Exclude(hBand);
                    if (p.ShadeCross && vOn) dim.Exclude(vBand);
                    using (SolidBrush bd = new SolidBrush(Color.FromArgb(p.ShadeOpacityPct * 255 / 100, p.ShadeColor)))
                        g.FillRegion(bd, dim);
                }
            }

            // "Hide ruler in spotlight" — only the spotlight is shown.
            if (shade && p.ShadeHideRuler) return;

            // Tick spacing uses the primary screen's pixels per millimetre.
            double pxmm = s.PixelsPerMm(System.Windows.Forms.Screen.PrimaryScreen.DeviceName);
            // H is drawn before V, so the vertical ruler lies on top where they cross.
            if (hOn) DrawWithAlpha(g, hBand, true, p.H, pxmm);
            if (vOn) DrawWithAlpha(g, vBand, false, p.V, pxmm);
        }

        /// <summary>Paint ruler style to a partial bitmap and copy it with the style's opacity.</summary>
        private static void DrawWithAlpha(Graphics g, Rectangle r, bool horizontal, RulerStyle st, double pxmm)
        {
            // A Bitmap cannot be created with zero or negative size.
            if (r.Width < 1 || r.Height < 1) return;
            using (Bitmap bmp = new Bitmap(r.Width, r.Height))
            {
                using (Graphics bg = Graphics.FromImage(bmp))
                    RulerPainter.Paint(bg, new Rectangle(0, 0, r.Width, r.Height), horizontal, st, pxmm);
                // Matrix33 scales the alpha channel, so 40 % opacity multiplies every pixel's
                // alpha by 0.4 before it is drawn over the grid.
                System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix
                {
                    Matrix33 = st.OpacityPct / 100f
                };
                using (System.Drawing.Imaging.ImageAttributes ia = new System.Drawing.Imaging.ImageAttributes())
                {
                    ia.SetColorMatrix(cm);
                    g.DrawImage(bmp, r, 0, 0, r.Width, r.Height, GraphicsUnit.Pixel, ia);
                }
            }
        }
    }

    /// <summary>Panel with double buffering (smooth preview).</summary>
    internal sealed class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            // Double buffering and redraw on resize keep the frequently invalidated preview from
            // flickering.
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }

    /// <summary>
    /// Settings column for one ruler: "Use" checkbox, thickness, opacity, color, ticks, numbers, center,
    /// click-through, "Show now" and copy button.
    /// </summary>
    internal sealed class RulerColumn : GroupBox
    {
        /// <summary>
        /// The style this column edits in place; the page owns it through the profile.
        /// </summary>
        private readonly RulerStyle _st;
        private readonly CheckBox _use, _showNow;
        private readonly Panel _body;
        private readonly NumericUpDown _thick;
        private readonly TrackBar _opacity;
        private readonly Label _opacityLbl, _target;
        private readonly Button _color;
        private readonly CheckBox _mm, _cm, _num, _center, _click;
        /// <summary>
        /// Also set by SetRunState so setting "Show now" from code does not raise ShowNowChanged.
        /// </summary>
        private bool _loading;

        public event Action Changed;
        public event Action CopyRequested;
        public event Action<bool> ShowNowChanged;

        public RulerColumn(RulerStyle st, string title, string useText, string otherName)
        {
            _st = st;
            Text = title;
            Font = new Font("Segoe UI", 9f);

            _use = new CheckBox { Text = useText, Location = new Point(10, 22), AutoSize = true, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
            Controls.Add(_use);

            // Everything except the "Use" checkbox sits in _body so the whole set is enabled or
            // disabled with the style.
            _body = new Panel { Location = new Point(2, 48), Size = new Size(294, 292) };
            Controls.Add(_body);

            // Running vertical offset for laying out the rows inside _body.
            int y = 4;
            _body.Controls.Add(new Label { Text = L.T("col.width"), Location = new Point(8, y + 3), AutoSize = true });
            // Thickness 2–300; the preview caps what it draws at 120.
            _thick = new NumericUpDown { Location = new Point(144, y), Width = 70, Minimum = 2, Maximum = 300 };
            _body.Controls.Add(_thick);
            y += 32;

            _body.Controls.Add(new Label { Text = L.T("col.opacity"), Location = new Point(8, y + 3), AutoSize = true });
            // Opacity 5–100 percent, clamped on load like the other numeric controls.
            _opacity = new TrackBar { Location = new Point(106, y - 4), Width = 140, Minimum = 5, Maximum = 100, TickFrequency = 10, SmallChange = 5, LargeChange = 10, AutoSize = false, Height = 30 };
            _body.Controls.Add(_opacity);
            _opacityLbl = new Label { Location = new Point(248, y + 3), AutoSize = true };
            _body.Controls.Add(_opacityLbl);
            y += 34;

            _body.Controls.Add(new Label { Text = L.T("col.color"), Location = new Point(8, y + 4), AutoSize = true });
            _color = new Button { Location = new Point(144, y), Size = new Size(70, 26), FlatStyle = FlatStyle.Flat };
            _body.Controls.Add(_color);
            y += 36;

            // Ticks and numbers (two columns of checkboxes)
            _mm = new CheckBox { Text = L.T("col.mm"), Location = new Point(8, y), AutoSize = true };
            _body.Controls.Add(_mm);
            _cm = new CheckBox { Text = L.T("col.cm"), Location = new Point(144, y), AutoSize = true };
            _body.Controls.Add(_cm);
            y += 26;
            _num = new CheckBox { Text = L.T("col.numbers"), Location = new Point(8, y), AutoSize = true };
            _body.Controls.Add(_num);
            _center = new CheckBox { Text = L.T("col.center"), Location = new Point(144, y), AutoSize = true };
            _body.Controls.Add(_center);
            y += 26;
            _click = new CheckBox { Text = L.T("col.click"), Location = new Point(8, y), AutoSize = true };
            _body.Controls.Add(_click);
            y += 32;

            Button copy = new Button { Text = L.T("col.copy") + " " + otherName, Location = new Point(8, y), Size = new Size(276, 26) };
            _body.Controls.Add(copy);
            y += 40;

            _body.Controls.Add(new Label { Location = new Point(8, y), Size = new Size(276, 2), BorderStyle = BorderStyle.Fixed3D });
            y += 10;
            _showNow = new CheckBox { Text = L.T("col.showNow"), Location = new Point(8, y), AutoSize = true };
            _body.Controls.Add(_showNow);
            y += 24;
            _target = new Label { Location = new Point(8, y), Size = new Size(276, 18), AutoEllipsis = true, ForeColor = SystemColors.GrayText };
            _body.Controls.Add(_target);

            // Loaded before the handlers below are attached, so filling the controls raises no
            // events.
            LoadValues();

            // Events
            _use.CheckedChanged += delegate { if (_loading) return; _st.Enabled = _use.Checked; _body.Enabled = _st.Enabled; Raise(); };
            _thick.ValueChanged += delegate { Apply(); };
            _opacity.ValueChanged += delegate { Apply(); };
            // All five checkboxes go through Apply, which copies every value control back.
            foreach (CheckBox cb in new[] { _mm, _cm, _num, _center, _click })
                cb.CheckedChanged += delegate { Apply(); };
            _color.Click += delegate
            {
                // Cancelling leaves the colour unchanged; on OK the swatch is refreshed through
                // LoadValues.
                ColorDialog cd = new ColorDialog { Color = _st.RulerColor, FullOpen = true };
                using (cd)
                {
                    if (cd.ShowDialog(this) == DialogResult.OK)
                    {
                        _st.RulerColor = cd.Color;
                        LoadValues();
                        Raise();
                    }
                }
            };
            // The column only asks for the copy; the page performs it because it has access to
            // both styles.
            copy.Click += delegate { var a = CopyRequested; if (a != null) a(); };
            _showNow.CheckedChanged += delegate
            {
                if (_loading) return;
                var a = ShowNowChanged;
                if (a != null) a(_showNow.Checked);
            };
        }

        /// <summary>
        /// Does not touch "Show now", which reflects running state and is set only by SetRunState.
        /// </summary>
        public void LoadValues()
        {
            _loading = true;
            _use.Checked = _st.Enabled;
            _body.Enabled = _st.Enabled;
            _thick.Value = Math.Max(_thick.Minimum, Math.Min(_thick.Maximum, _st.Thickness));
            _opacity.Value = Math.Max(_opacity.Minimum, Math.Min(_opacity.Maximum, _st.OpacityPct));
            _opacityLbl.Text = _st.OpacityPct + " %";
            _color.BackColor = _st.RulerColor;
            _mm.Checked = _st.TicksMm;
            _cm.Checked = _st.TicksCm;
            _num.Checked = _st.Numbers;
            _center.Checked = _st.CenterLine;
            _click.Checked = _st.ClickThrough;
            _loading = false;
        }

        /// <summary>Reflect the ruler's actual running state: "Show now" and the status line.</summary>
        public void SetRunState(bool on, string targetTitle)
        {
            // Toggled under _loading so the programmatic change is not reported back as a user
            // request.
            _loading = true;
            _showNow.Checked = on;
            _loading = false;
            // The status line is cleared while the ruler is off.
            _target.Text = on ? L.T("col.overWindow") + " " + targetTitle : "";
        }

        /// <summary>
        /// Enabled state and colour have their own handlers and are not written here.
        /// </summary>
        private void Apply()
        {
            if (_loading) return;
            _st.Thickness = (int)_thick.Value;
            _st.OpacityPct = _opacity.Value;
            _opacityLbl.Text = _st.OpacityPct + " %";
            _st.TicksMm = _mm.Checked;
            _st.TicksCm = _cm.Checked;
            _st.Numbers = _num.Checked;
            _st.CenterLine = _center.Checked;
            _st.ClickThrough = _click.Checked;
            Raise();
        }

        private void Raise()
        {
            // Copies the delegate to a local before the null check so an unsubscription between
            // the check and the call cannot cause a null call.
            var a = Changed;
            if (a != null) a();
        }
    }
}
