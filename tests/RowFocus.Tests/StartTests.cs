/*
 * Invokes the program's non-public static Main through reflection to check how a second start
 * behaves. A /tray start blocks the test thread, while another thread waits, checks that no
 * settings window is visible, and starts again without arguments. It then checks that one is
 * visible and sends /exit. The first Main returns only after /exit, which lets the asserts run.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ScreenRuler.Tests
{
    public class StartTests
    {
        // /tray starts without the window, a second start brings it forward, /exit ends it.
        [Fact]
        public void SecondStartShowsSettingsAndExitEndsTheRunningOne()
        {
            MethodInfo main = typeof(AppController).Assembly.GetType("ScreenRuler.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Ui.Run(() =>
            {
                Func<bool> settingsShown = () => Application.OpenForms.OfType<SettingsForm>().Any(f => f.Visible);
                // Both start at the value that fails, so a thread that never sets them fails the
                // test.
                bool before = true, after = false;
                var second = new Thread(() =>
                {
                    Thread.Sleep(1500);
                    before = settingsShown();
                    main.Invoke(null, new object[] { new string[0] });   // a second start
                    Thread.Sleep(1500);
                    after = settingsShown();
                    main.Invoke(null, new object[] { new[] { "/exit" } });
                });
                second.Start();
                main.Invoke(null, new object[] { new[] { "/tray" } });   // returns once /exit ended it
                Assert.False(before);
                Assert.True(after);
            });
        }
    }
}
