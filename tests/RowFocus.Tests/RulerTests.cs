/*
 * Drives the running app through the Ui helpers to check where ruler forms land and when they
 * show. Each test starts an AppController, opens a test window with Ui.Xlogo and toggles rulers
 * through tray items. It waits with Ui.Until, because placement follows the window asynchronously.
 * The expected bounds are a 28-pixel band centred on the window, so the rectangle arithmetic in
 * the asserts must track any change to default thickness or centring.
 */
using System.Diagnostics;
using System.Drawing;
using Xunit;

namespace ScreenRuler.Tests
{
    public class RulerTests
    {
        // the tray item lays the horizontal ruler over the window in front, which it follows.
        [Fact]
        public void HorizontalRulerFromTheTrayFollowsItsWindow()
        {
            Ui.Run(() =>
            {
                AppController app = Ui.Start();
                Process x = null;
                try
                {
                    RulerForm h = Ui.Active(app).H;
                    Ui.Away();   // no other program's window in front
                    Ui.ClickTray(app, "tray.h");
                    // With no window in front to follow, the tray click leaves the ruler off
                    // rather than turning it on.
                    Assert.False(h.RulerOn);

                    // Xlogo returns the window handle and hands out its process, so finally can
                    // kill it even if an assert fails.
                    nint win = Ui.Xlogo(out x);
                    Ui.ClickTray(app, "tray.h");
                    Assert.True(Ui.Until(() => h.Visible));
                    // Target is the window the active ruler set follows, and it must be the one
                    // just opened.
                    Assert.Equal(win, Ui.Active(app).Target);
                    Native.TryGetRect(win, out Rectangle r);
                    // For a 400x300 window at (200,150), this expects (200, 150+150-14=286, 400,
                    // 28): full width, 28 high, centred on the middle row.
                    Assert.Equal(new Rectangle(r.Left, r.Top + r.Height / 2 - 14, r.Width, 28), h.Bounds);

                    Process.Start("xdotool", "windowmove " + (long)win + " 300 250").WaitForExit();
                    // The +100 on both axes holds only if Xlogo opens the window 100 pixels up and
                    // left of (300,250), in the coordinates TryGetRect reports.
                    Assert.True(Ui.Until(() => h.Bounds == new Rectangle(r.Left + 100, r.Top + 100 + r.Height / 2 - 14, r.Width, 28)));
                    Ui.Away();
                    Assert.True(Ui.Until(() => !h.Visible));
                    // (400,350) lies inside the moved window, so pointing there brings the ruler
                    // back without a tray click.
                    Ui.Pointer(400, 350);
                    Assert.True(Ui.Until(() => h.Visible));

                    Ui.ClickTray(app, "tray.h");
                    Assert.True(Ui.Until(() => !h.Visible && !h.RulerOn));
                    // On again, then the followed window is killed: the ruler must end up off, not
                    // just hidden.
                    Ui.ClickTray(app, "tray.h");
                    x.Kill();
                    Assert.True(Ui.Until(() => !h.RulerOn && !h.Visible));
                }
                finally { app.Exit(); if (x != null && !x.HasExited) x.Kill(); }
            });
        }

        // the vertical ruler, once in use, spans the window's height.
        [Fact]
        public void VerticalRulerFromTheTraySpansTheWindowHeight()
        {
            Ui.Run(() =>
            {
                AppController app = Ui.Start();
                Process x = null;
                try
                {
                    Native.TryGetRect(Ui.Xlogo(out x), out Rectangle r);
                    RulerForm v = Ui.Active(app).V;
                    Ui.ClickTray(app, "tray.v");
                    Assert.False(v.RulerOn);   // not in use by default
                    // The tray click did nothing while the vertical ruler was disabled; enabling
                    // it and raising the change lets the next click turn it on.
                    app.S.Default.V.Enabled = true;
                    app.S.RaiseChanged();
                    Ui.ClickTray(app, "tray.v");
                    Assert.True(Ui.Until(() => v.Visible));
                    // Mirror of the horizontal case: 28 wide, centred on r.Left + r.Width/2,
                    // spanning the full height.
                    Assert.Equal(new Rectangle(r.Left + r.Width / 2 - 14, r.Top, 28, r.Height), v.Bounds);
                }
                finally { app.Exit(); x?.Kill(); }
            });
        }

        // A ruler moved out of its window hides, and is put back in the middle when turned on again.
        [Fact]
        public void RulerOutsideItsWindowHidesUntilPlacedInsideAgain()
        {
            Ui.Run(() =>
            {
                AppController app = Ui.Start();
                Process x = null;
                try
                {
                    Native.TryGetRect(Ui.Xlogo(out x), out Rectangle r);
                    RulerForm h = Ui.Active(app).H;
                    Ui.ClickTray(app, "tray.h");
                    // Half the window height takes the ruler from the middle row to the top edge,
                    // the last position still counted as inside.
                    h.MoveBy(-r.Height / 2);
                    Assert.True(Ui.Until(() => h.Visible && h.ScreenPos == r.Top));
                    // One pixel past the edge hides it, yet RulerOn stays true.
                    h.MoveBy(-1);
                    Assert.True(Ui.Until(() => !h.Visible));
                    Assert.True(h.RulerOn);
                    // Off and on again puts ScreenPos back on the middle row, r.Top + r.Height/2.
                    Ui.ClickTray(app, "tray.h");
                    Ui.ClickTray(app, "tray.h");
                    Assert.True(Ui.Until(() => h.Visible && h.ScreenPos == r.Top + r.Height / 2));
                }
                finally { app.Exit(); x?.Kill(); }
            });
        }
    }
}
