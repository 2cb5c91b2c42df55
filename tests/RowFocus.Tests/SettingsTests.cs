using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ScreenRuler.Tests
{
    public class SettingsTests
    {
        // a change in a ruler's column restyles the running ruler at once and is kept; copy fills the other;
        // the column names the window the ruler is over.
        [Fact]
        public void RulerLookChangesRestyleTheRunningRulerAndAreKept()
        {
            Ui.Run(() =>
            {
                Process x = null, c = null;
                Ui.Xlogo(out x);
                // xlogo is started before the app so that the ruler has a window to sit over once
                // it is shown from the column.
                AppController app = Ui.Start(tray: false);
                try
                {
                    SettingsForm f = null;
                    Assert.True(Ui.Until(() => (f = Ui.SettingsWindow(app)) != null && f.Visible));
                    RulerColumn col = Ui.Find<RulerColumn>(f, c => c.Text == L.T("col.h"));
                    Ui.Find<CheckBox>(col, c => c.Text == L.T("col.showNow")).Checked = true;
                    RulerForm h = Ui.Active(app).H;
                    // 28 is the thickness a ruler starts with.
                    Assert.True(Ui.Until(() => h.Visible && h.Height == 28));
                    Ui.Find<NumericUpDown>(col).Value = 40;
                    // There is no Until here: the running ruler must be restyled synchronously by
                    // the box's change.
                    Assert.Equal(40, h.Height);
                    // Settings.Load reads the saved file, so this shows the change was written at
                    // once, not only at exit.
                    Assert.Equal(40, Settings.Load().Default.H.Thickness);
                    Ui.Click(col, "col.copy");   // "Copy settings to the vertical ruler"
                    Assert.Equal(40, app.S.Default.V.Thickness);
                    c = Process.Start("xcalc", "-geometry +700+150");
                    Assert.True(Ui.Until(() => Native.ListAppWindows().Any(t => t.Item2 == "Calculator")));
                    // The point (760, 250) is inside the calculator window placed at +700+150.
                    Ui.Pointer(760, 250);
                    app.SetRuler(h, true);   // the running ruler goes over another window, and the column says so
                    Assert.NotNull(Ui.Find<Label>(col, l => l.Text == L.T("col.overWindow") + " Calculator"));
                }
                finally { app.Exit(); x.Kill(); c?.Kill(); }
            });
        }

        // Čeština rebuilds the settings window and the tray menu in Czech; the old window is let go.
        [Fact]
        public void SwitchingTheLanguageRebuildsWindowAndTrayMenu()
        {
            Ui.Run(() =>
            {
                AppController app = Ui.Start(tray: false);
                try
                {
                    SettingsForm f = Ui.OpenGeneral(app);
                    // Counts the subscribers on the ruler's StateChanged. If the disposed window's
                    // pages stayed subscribed, the count after the rebuild would be larger.
                    System.Func<int> handlers = () => Ui.Get<System.Action>(Ui.Active(app).H, "StateChanged").GetInvocationList().Length;
                    int before = handlers();
                    // Index 1 in the language box is Čeština.
                    Ui.Find<ComboBox>(f).SelectedIndex = 1;
                    Assert.True(Ui.Until(() => Ui.SettingsWindow(app) != f && f.IsDisposed));
                    Assert.Equal(before, handlers());   // the old window's pages let go of the rulers
                    Assert.Equal("cs", Settings.Load().Language);
                    Assert.Equal("Ukončit", L.T("tray.exit"));
                    Assert.NotNull(Ui.Find<Button>(Ui.SettingsWindow(app), b => b.Text == "Ukončit"));
                    Assert.Contains(Ui.Get<NotifyIcon>(app, "_tray").ContextMenuStrip.Items.Cast<ToolStripItem>(), i => i.Text == "Ukončit");
                }
                finally { app.Exit(); L.Lang = "en"; }
            });
        }

        // the calibration box sets the monitor's pixels per cm; Auto goes back to the DPI's.
        [Fact]
        public void CalibrationSetsPixelsPerCentimetreAndAutoResetsIt()
        {
            Ui.Run(() =>
            {
                AppController app = Ui.Start(tray: false);
                try
                {
                    string dev = Screen.AllScreens[0].DeviceName;
                    double auto = app.S.PixelsPerMm(dev);
                    SettingsForm f = Ui.OpenGeneral(app);
                    NumericUpDown box = Ui.Find<NumericUpDown>(f);
                    box.Value = 50;
                    // 50 px per cm is 5 px per mm.
                    Assert.Equal(5.0, app.S.PixelsPerMm(dev));
                    Assert.Equal(50.0, Settings.Load().Calib[dev]);
                    Ui.Click(f, "gen.auto");
                    Assert.Equal(auto, app.S.PixelsPerMm(dev));
                    Assert.False(Settings.Load().Calib.ContainsKey(dev));
                    // The box shows pixels per cm to two decimals, so the automatic value per mm
                    // is multiplied by 10 and rounded.
                    Assert.Equal((decimal)System.Math.Round(auto * 10, 2), box.Value);
                }
                finally { app.Exit(); }
            });
        }

        // a typed key, an empty box and a clipboard without a key are refused; Pro stays locked.
        [Fact]
        public void EveryKeyIsRefusedInGeneral()
        {
            Ui.Run(() =>
            {
                AppController app = Ui.Start(tray: false);
                try
                {
                    SettingsForm f = Ui.OpenGeneral(app);
                    TextBox key = Ui.Find<TextBox>(f, t => t.Multiline);
                    Label err = Ui.Find<Label>(f, l => l.ForeColor == System.Drawing.Color.Firebrick && l.Parent.Text == L.T("lic.group"));
                    // A full activation link is refused just like a bare or empty key.
                    key.Text = "https://ixtenor.pro/rowfocus/activate?key=RF-MTIzfDIwMjYtMDEtMDF8QQ.c2lnbmF0dXJl";
                    Ui.Click(f, "lic.activate");
                    Assert.Equal(L.T("lic.bad"), err.Text);
                    key.Text = "";
                    Ui.Click(f, "lic.activate");
                    Assert.Equal(L.T("lic.bad"), err.Text);
                    Clipboard.SetText("no key in here");
                    Ui.Click(f, "lic.paste");
                    Assert.Equal(L.T("lic.noClip"), err.Text);
                    Assert.False(app.Pro);
                    // A refused key must leave nothing saved.
                    Assert.Equal("", Settings.Load().LicenseKey);
                }
                finally { app.Exit(); }
            });
        }

        // an activation link on the command line is refused with its message.
        [Fact]
        public void ActivationLinkOnTheCommandLineIsRefused()
        {
            Ui.Run(() =>
            {
                // Records the text of each message box and answers it, so the refusal at start-up
                // does not block the test thread.
                var seen = Ui.AnswerMessageBoxes();
                AppController app = Ui.Start(tray: true, link: "rowfocus://activate?key=RF-MTIzfDIwMjYtMDEtMDF8QQ.c2lnbmF0dXJl");
                try
                {
                    Assert.True(Ui.Until(() => seen.Count > 0));
                    Assert.Equal(new[] { L.T("lic.bad") }, seen);
                    Assert.False(app.Pro);
                }
                finally { app.Exit(); }
            });
        }

        // the close box hides the window to the tray (balloon once); Exit ends and saves.
        [Fact]
        public void CloseBoxHidesToTrayAndExitSaves()
        {
            Ui.Run(() =>
            {
                AppController app = Ui.Start(tray: false);
                SettingsForm f = Ui.OpenGeneral(app);
                f.Close();
                // Lets the close message be handled before the window's state is checked.
                Ui.Pump(100);
                // The close box hides the window without disposing it, so the same f can be used
                // below.
                Assert.False(f.Visible || f.IsDisposed);
                Assert.True(Settings.Load().TrayHintShown);
                app.ShowSettings();
                // This is set only in memory. The later Load shows that Exit wrote it out.
                app.S.HandleFracSide = 0.25;
                Ui.Click(f, "tray.exit");
                Assert.True(f.IsDisposed);
                Assert.False(Ui.Get<NotifyIcon>(app, "_tray").Visible);
                Assert.Equal(0.25, Settings.Load().HandleFracSide);
            });
        }
    }
}
