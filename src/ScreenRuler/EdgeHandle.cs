/*
 * Shows a small borderless, topmost window pinned to one edge of a monitor that acts as a ruler's
 * grip, without taking focus. PlaceAt keeps it inside the monitor and records the edge and the
 * along-edge Center. The mouse handlers tell a click from a drag by the system drag distance. A
 * click raises ToggleRequested, while a drag moves the handle and passes Center to the bound ruler
 * through SetScreenPos, between DragStarted and DragFinished. IsOnHere picks the blue or grey
 * fill, and PlaceAt repaints when that answer has changed since the last paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ScreenRuler
{
    /// <summary>
    /// Páka u hrany monitoru: klik zapne/vypne lištu, tažení ji posouvá podél hrany.
    /// Svislá lišta má páku na horní hraně, vodorovná na levé nebo pravé.
    /// </summary>
    internal sealed class EdgeHandle : Form
    {
        public bool ForVertical { get; }
        public RulerForm Ruler { get; private set; }
        public Rectangle Scr { get; private set; }
        public Edge Edge { get; private set; }
        public int Center { get; private set; }   // poloha podél hrany (obrazovkové souřadnice)
        public bool Dragging { get; private set; }

        public event Action SettingsRequested;
        public event Action<RulerForm> ToggleRequested, DragStarted;
        public event Action<EdgeHandle> DragFinished;
        /// <summary>
        /// PlaceAt and OnPaint call this without a null check, so it must be assigned before the
        /// handle is placed or shown.
        /// </summary>
        public Func<RulerForm, bool> IsOnHere;

        private readonly int _long, _short;
        private readonly ToolTip _tip = new ToolTip { ShowAlways = true };
        private readonly ToolStripMenuItem _miSettings;
        /// <summary>
        /// _drawnOn holds the on/off state used by the last paint, so PlaceAt can repaint only when
        /// that state has changed.
        /// </summary>
        private bool _pressed, _drawnOn;
        /// <summary>
        /// Pointer position at left-button press, kept in screen coordinates because the handle
        /// itself moves during a drag.
        /// </summary>
        private Point _down;

        public EdgeHandle(bool forVertical, float scale)
        {
            ForVertical = forVertical;
            // Both sizes scale with display scaling; at scale 1.5 the handle is 72 by 18 px, with
            // its long side lying along the edge it sits on.
            _long = (int)Math.Round(48 * scale);
            _short = (int)Math.Round(12 * scale);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            DoubleBuffered = true;
            Size = forVertical ? new Size(_long, _short) : new Size(_short, _long);
            Cursor = forVertical ? Cursors.SizeWE : Cursors.SizeNS;

            _miSettings = new ToolStripMenuItem("", null, (o, e) => SettingsRequested?.Invoke());
            ContextMenuStrip = new ContextMenuStrip();
            ContextMenuStrip.Items.Add(_miSettings);
            UpdateTexts();
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Together with ShowWithoutActivation, these styles stop showing or clicking the
                // handle from taking focus from the window in front, and the tool-window style
                // keeps it out of the task switcher.
                cp.ExStyle |= 0x8 | 0x80 | 0x08000000;   // WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                return cp;
            }
        }

        public void UpdateTexts()
        {
            // Because the texts are read through L.T here and not stored once, calling this again
            // after L.Lang changes updates both the tooltip and the menu.
            _tip.SetToolTip(this, L.T(ForVertical ? "tray.v" : "tray.h"));
            _miSettings.Text = L.T("tray.settings");
        }

        public void Bind(RulerForm r)
        {
            // Binding the same ruler again skips the repaint.
            if (ReferenceEquals(Ruler, r)) return;
            Ruler = r;
            Invalidate();
        }

        /// Přiloží páku k hraně monitoru se středem v center (vše uvnitř monitoru).
        public void PlaceAt(int center, Rectangle scr, Edge edge)
        {
            Scr = scr;
            Edge = edge;
            Rectangle b;
            if (edge == Edge.Top)
            {
                // Example on a 1920-wide monitor at x 0 with _long 48: center 2000 clamps to 1919
                // and the left side to min(1872, 1895) = 1872, while center 5 puts the left side
                // at max(0, -19) = 0, so the handle never overhangs the monitor.
                Center = Math.Max(scr.Left, Math.Min(scr.Right - 1, center));
                b = new Rectangle(Math.Max(scr.Left, Math.Min(scr.Right - _long, Center - _long / 2)), scr.Top, _long, _short);
            }
            else
            {
                Center = Math.Max(scr.Top, Math.Min(scr.Bottom - 1, center));
                // A left-edge handle sits flush at scr.Left; a right-edge handle ends exactly at
                // scr.Right.
                b = new Rectangle(edge == Edge.Left ? scr.Left : scr.Right - _short,
                                  Math.Max(scr.Top, Math.Min(scr.Bottom - _long, Center - _long / 2)), _short, _long);
            }
            // Assigning Bounds only on change keeps the window from being moved again on every
            // mouse move that lands on the same spot.
            if (Bounds != b) Bounds = b;
            if (IsOnHere(Ruler) != _drawnOn) Invalidate();   // lišta se mezitím zapnula/vypnula
        }

        public void ShowHandle()
        {
            if (!Visible) Show();
            Native.BringTopmost(Handle);
        }

        public void EndDrag()
        {
            // This is public, so a drag can also be ended from outside; it resets the press state
            // and releases capture before notifying.
            _pressed = false;
            Dragging = false;
            Capture = false;
            DragFinished?.Invoke(this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // This value is kept for the change check in PlaceAt.
            _drawnOn = IsOnHere(Ruler);
            e.Graphics.Clear(_drawnOn ? Color.FromArgb(0, 120, 215) : Color.FromArgb(110, 110, 110));
            using (Pen p = new Pen(Color.White, Math.Max(1, _short / 6)))
                for (int i = -1; i <= 1; i++)   // tři rýhy úchytu napříč směrem tažení
                {
                    // With _long 48 and _short 12, the grooves sit at 18, 24 and 30 px, each 2 px
                    // wide and spanning 3 to 9 px across the handle.
                    int m = _long / 2 + i * _short / 2;
                    if (ForVertical) e.Graphics.DrawLine(p, m, _short / 4, m, _short - _short / 4);
                    else e.Graphics.DrawLine(p, _short / 4, m, _short - _short / 4, m);
                }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button starts a click or a drag; right-clicks are left to the context
            // menu.
            if (e.Button != MouseButtons.Left) return;
            _pressed = true;
            _down = Cursor.Position;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_pressed || e.Button != MouseButtons.Left) return;
            Point p = Cursor.Position;
            if (!Dragging)
            {
                Size d = SystemInformation.DragSize;
                // Until the pointer leaves the system drag rectangle around the press point, the
                // gesture still counts as a click.
                if (Math.Abs(p.X - _down.X) <= d.Width && Math.Abs(p.Y - _down.Y) <= d.Height) return;
                Dragging = true;
                // Capture keeps mouse moves arriving once the pointer leaves the small window.
                Capture = true;
                DragStarted?.Invoke(Ruler);
            }
            // Only the coordinate along the edge is used, so the handle stays on the same monitor
            // and edge; the following SetScreenPos call relies on Bind having set Ruler.
            PlaceAt(ForVertical ? p.X : p.Y, Scr, Edge);
            Ruler.SetScreenPos(Center);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || !_pressed) return;
            _pressed = false;
            // A release after a drag ends it and raises DragFinished; a release without movement
            // past the threshold toggles the ruler instead.
            if (Dragging) EndDrag();
            else ToggleRequested?.Invoke(Ruler);
        }
    }
}
