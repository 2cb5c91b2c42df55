/*
 * Draws rulers as overlay windows over another program's window. A RulerSet groups one profile's
 * horizontal and vertical RulerForm and a ShadeForm over a shared Target handle. Each ruler stores
 * its place as an offset from the target's top or left edge, and Place turns it into screen bounds
 * from the target's current rectangle on each call. OverlayForm makes all three borderless,
 * topmost, non-activating tool windows, with click-through added through the transparent and
 * layered styles. ShadeForm covers the target with a region that has holes cut for the ruler
 * bands.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ScreenRuler
{
    /// <summary>Lišty jednoho profilu (H a V) a jeho stín nad společným cílovým oknem.</summary>
    internal sealed class RulerSet
    {
        public Profile P { get; }
        public Settings S { get; }
        public RulerForm H { get; }
        public RulerForm V { get; }
        public ShadeForm Shade { get; } = new ShadeForm();
        /// <summary>
        /// Read on every Place and Origin call; a handle whose rectangle can't be read makes Place
        /// return false.
        /// </summary>
        public nint Target { get; set; }   // okno, nad kterým sada leží

        public RulerSet(Profile p, Settings s)
        {
            P = p;
            S = s;
            H = new RulerForm(this, true);
            V = new RulerForm(this, false);
        }

        /// <summary>
        /// True when either ruler is switched on, whether or not its window is shown.
        /// </summary>
        public bool AnyOn { get { return H.RulerOn || V.RulerOn; } }

        // skryje okna, stav zapnutí zůstává
        public void HideAll()
        {
            H.HideRuler();
            V.HideRuler();
            Shade.HideShade();
        }

        public void Dispose()
        {
            H.Dispose();
            V.Dispose();
            Shade.Dispose();
        }
    }

    /// <summary>Okno bez rámečku a bez focusu, vždy navrchu a mimo taskbar.</summary>
    internal abstract class OverlayForm : Form
    {
        protected OverlayForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
        }

        /// <summary>
        /// CreateParams reads this only when the handle is created; RulerForm applies later changes
        /// through SyncClickThrough.
        /// </summary>
        protected abstract bool ClickThrough { get; }

        /// <summary>
        /// Show then does not take the focus away from the target window.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x8 | 0x80 | 0x08000000;   // WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                // WS_EX_TRANSPARENT lets mouse input reach the window underneath.
                if (ClickThrough) cp.ExStyle |= Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED;
                return cp;
            }
        }
    }

    /// <summary>Jedna lišta nad Set.Target; poloha je odsazení od horní (H) / levé (V) hrany cíle.</summary>
    internal sealed class RulerForm : OverlayForm
    {
        public RulerSet Set { get; }
        public bool Horizontal { get; }
        public bool RulerOn { get; private set; }
        public bool ForceClickThrough { get; set; }   // lišta sleduje kurzor
        /// <summary>
        /// The screen rectangle from the last Place that got past its early return.
        /// </summary>
        public Rectangle Band { get; private set; }
        public event Action StateChanged;

        private int? _off;    // odsazení středové čáry od hrany cíle; null = ještě nemá místo
        private int? _grab;   // při tažení: kurzor minus středová čára
        private bool _clickThrough;

        public RulerForm(RulerSet set, bool horizontal)
        {
            Set = set;
            Horizontal = horizontal;
            DoubleBuffered = true;
            ResizeRedraw = true;
            ApplyStyle();
        }

        /// <summary>
        /// Read on each use, so edits to the profile take effect at the next ApplyStyle or paint.
        /// </summary>
        public RulerStyle St { get { return Horizontal ? Set.P.H : Set.P.V; } }

        protected override bool ClickThrough { get { return _clickThrough; } }

        /// <summary>
        /// Null while _off is null, because int? addition carries null through; with target top 150
        /// and _off 200 this gives 350.
        /// </summary>
        public int? ScreenPos { get { return _off + Origin(); } }

        public void RaiseStateChanged() { StateChanged?.Invoke(); }

        public void SetOn(bool on)
        {
            // No event when the value is unchanged, so listeners hear only real switches.
            if (on == RulerOn) return;
            RulerOn = on;
            RaiseStateChanged();
        }

        public void SetScreenPos(int pos)
        {
            // Converts a screen coordinate into an offset from the current target edge: target
            // left 100 and pos 640 give _off 540.
            _off = pos - Origin();
            Place();
        }

        public void MoveBy(int px)
        {
            // While _off is null it stays null and Place returns false, so MoveBy does nothing
            // before the first placement.
            _off += px;
            Place();
        }

        public void EnsureInsideTarget()
        {
            Rectangle t;
            if (!Native.TryGetRect(Set.Target, out t)) return;
            int len = Horizontal ? t.Height : t.Width;
            // Gives the target's middle to a ruler that has no offset or lies outside the target:
            // a height of 400 gives 200. Nothing happens when the rectangle can't be read.
            if (_off == null || _off < 0 || _off >= len) _off = len / 2;
        }

        /// Přiloží lištu k cíli; true, když má být vidět (zapnutá, používaná a uvnitř cíle).
        public bool Place()
        {
            Rectangle t;
            if (_off == null || !Native.TryGetRect(Set.Target, out t)) return false;
            int th = St.Thickness, off = _off.Value;
            // The band is centred on the offset line, with th / 2 above it: thickness 33, top 150
            // and off 200 give Y = 150 + 200 − 16 = 334 and height 33.
            Band = Horizontal ? new Rectangle(t.Left, t.Top + off - th / 2, t.Width, th)
                              : new Rectangle(t.Left + off - th / 2, t.Top, th, t.Height);
            // Bounds follow the target even when the method then returns false.
            Bounds = Band;
            return RulerOn && St.Enabled && off >= 0 && off < (Horizontal ? t.Height : t.Width);
        }

        public void ShowRuler() { if (!Visible) Show(); }

        public void HideRuler() { if (Visible) Hide(); }

        public void ApplyStyle()
        {
            // nejvýš 99 %: okno zůstane vrstvené s alfou, takže WS_EX_LAYERED pro průklik ho na Windows neskryje
            Opacity = Math.Min(St.OpacityPct, 99) / 100.0;
            // Place and Invalidate apply the new thickness and colours; SyncClickThrough then
            // reads Handle, which creates the window if it doesn't exist yet.
            Place();
            Invalidate();
            SyncClickThrough();
        }

        public void SyncClickThrough()
        {
            bool clickThrough = St.ClickThrough || ForceClickThrough;
            // The style word is written only when the effective setting changes.
            if (clickThrough == _clickThrough) return;
            _clickThrough = clickThrough;
            // Drops any drag in progress, so it does not continue across the switch.
            _grab = null;
            int ex = Native.GetWindowLong(Handle, Native.GWL_EXSTYLE);
            // Turning click-through off removes only TRANSPARENT, so the alpha from Opacity stays
            // in force.
            ex = clickThrough ? ex | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED : ex & ~Native.WS_EX_TRANSPARENT;   // LAYERED nese průhlednost
            Native.SetWindowLong(Handle, Native.GWL_EXSTYLE, ex);
        }

        private int Origin()
        {
            Rectangle t;
            // The result is ignored: on failure the rectangle is Empty and the origin is 0.
            Native.TryGetRect(Set.Target, out t);
            return Horizontal ? t.Top : t.Left;
        }

        private int Along(Point p) { return Horizontal ? p.Y : p.X; }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Pixels per millimetre are looked up by the device name of the monitor the ruler is
            // on, so each display uses its own calibration.
            RulerPainter.Paint(e.Graphics, ClientRectangle, Horizontal, St, Set.S.PixelsPerMm(Screen.FromControl(this).DeviceName));
        }

        // tažení levým tlačítkem posouvá lištu po její ose (ne při průkliku)
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // _grab keeps the cursor's distance from the centre line so the ruler doesn't jump:
            // with the centre at 640 and a press at 645, _grab is 5, and moving to 705 places the
            // ruler at 700. A null ScreenPos leaves _grab null and nothing drags.
            if (e.Button == MouseButtons.Left && !_clickThrough) _grab = Along(Cursor.Position) - ScreenPos;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_grab is int g && e.Button == MouseButtons.Left) SetScreenPos(Along(Cursor.Position) - g);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _grab = null;
        }
    }

    /// <summary>Stín: ztmaví cílové okno kromě světlých pásů lišt; průklikový.</summary>
    internal sealed class ShadeForm : OverlayForm
    {
        /// <summary>
        /// The last geometry applied, kept to detect changes.
        /// </summary>
        private Rectangle _area;
        private List<Rectangle> _bright = new List<Rectangle>();

        protected override bool ClickThrough { get { return true; } }

        public void UpdateShade(Rectangle area, List<Rectangle> bright, Color color, int opacityPct)
        {
            BackColor = color;
            if (Opacity != opacityPct / 100.0) Opacity = opacityPct / 100.0;
            // The region is rebuilt only when the area or the ordered list of bands differs, since
            // SequenceEqual compares in order.
            if (area != _area || !bright.SequenceEqual(_bright))
            {
                _area = area;
                // A copy, so later changes to the caller's list don't affect the next comparison.
                _bright = new List<Rectangle>(bright);
                Bounds = area;
                Region rg = new Region(new Rectangle(Point.Empty, area.Size));
                // Bands are moved from screen to form coordinates by subtracting the area's
                // origin: a band at X 634 over an area at X 100 gives 534. Each becomes a hole in
                // the shade.
                foreach (Rectangle b in bright) rg.Exclude(new Rectangle(b.X - area.X, b.Y - area.Y, b.Width, b.Height));
                Region = rg;   // staré uvolní setter
            }
            // Shown last, so it first appears with its region and opacity already set.
            if (!Visible) Show();
        }

        public void HideShade() { if (Visible) Hide(); }
    }
}
