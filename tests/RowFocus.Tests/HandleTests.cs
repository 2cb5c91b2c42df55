/*
 * Drives the running program with real pointer input. An xlogo window at 100,150, sized 1000×400,
 * is the target. The pointer is placed with Cursor.Position and clicks and drags go through
 * xdotool. The assertions poll with Until, because the handles react through the message loop.
 */
using System.Diagnostics;
using System.Drawing;
using Xunit;

namespace ScreenRuler.Tests
{
    public class HandleTests
    {
        // the pointer at the top edge shows the vertical ruler's handle; a click turns the ruler on,
        // a drag moves it and keeps the handle's place; the side handle does the same for the horizontal one.
        [Fact]
        public void EdgeHandlesToggleAndDragTheirRulers()
        {
            Ui.Run(() =>
            {
                var pre = new Settings();
                // Only the vertical ruler is enabled, and it is saved so that Start loads it.
                pre.Default.V.Enabled = true;
                pre.Save();
                Process x;
                nint win = Ui.Xlogo(out x, 100, 150, 1000, 400);
                AppController app = Ui.Start();
                try
                {
                    EdgeHandle top = Ui.Get<EdgeHandle>(app, "_top"), side = Ui.Get<EdgeHandle>(app, "_side");
                    RulerSet s = Ui.Active(app);
                    Ui.Pointer(400, 0);
                    Assert.True(Ui.Until(() => top.Visible));
                    // 640 is half of the 1280 width that the fraction check below divides by.
                    Assert.Equal(640, top.Center);
                    Ui.Pointer(640, 0);
                    Ui.Xdo("click 1");
                    Assert.True(Ui.Until(() => s.V.Visible));
                    Assert.Equal(win, s.Target);
                    Assert.Equal(640, s.V.ScreenPos);

                    // Press, two moves along the top edge, then release; the ruler follows the
                    // handle to x 700.
                    foreach (string step in new[] { "mousedown 1", "mousemove 660 1", "mousemove 700 1", "mouseup 1" }) Ui.Xdo(step);
                    Assert.True(Ui.Until(() => !top.Dragging && s.V.ScreenPos == 700));
                    // 700 / 1280 ≈ 0.547, compared to three decimals in the reloaded settings.
                    Assert.Equal(700.0 / 1280, Settings.Load().HandleFracTop, 3);

                    Ui.Pointer(600, 300);
                    // Moving away from the edge hides the handle again.
                    Assert.True(Ui.Until(() => !top.Visible));

                    Ui.Pointer(0, 300);
                    Assert.True(Ui.Until(() => side.Visible && side.Edge == Edge.Left));
                    Ui.Pointer(0, side.Center);
                    Ui.Xdo("click 1");
                    Assert.True(Ui.Until(() => s.H.RulerOn));
                    Assert.Equal(side.Center, s.H.ScreenPos);
                    // A second click on the same handle switches the horizontal ruler off again.
                    Ui.Xdo("click 1");
                    Assert.True(Ui.Until(() => !s.H.RulerOn));
                }
                finally { app.Exit(); x.Kill(); }
            });
        }
    }
}
