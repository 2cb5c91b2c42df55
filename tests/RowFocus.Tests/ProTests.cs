/*
 * Runs the program without a licence and checks that the Pro features stay locked. Each test saves
 * settings first, starts xlogo as the target and starts the controller. It then reads private
 * fields of the controller by reflection and finds controls by their localized texts. The finally
 * blocks end both the controller and xlogo, even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ScreenRuler.Tests
{
    // No licence key exists for this build: the Pro jobs are tried behind the lock.
    public class ProTests
    {
        // in Free the Default profile applies even to a program that has its own; Add is locked, a typed program
        // is kept when the window goes to the tray, Remove works.
        [Fact]
        public void InFreeOnlyTheDefaultProfileApplies()
        {
            Ui.Run(() =>
            {
                var pre = new Settings();
                pre.Profiles.Add(new Profile { Id = 2, Name = "Logo", Process = "xlogo" });
                pre.Save();
                Process x;
                Ui.Xlogo(out x);
                AppController app = Ui.Start(tray: false);
                try
                {
                    // The active set uses Default even though a saved profile names xlogo.
                    Assert.Same(app.S.Default, Ui.Active(app).P);
                    Assert.Same(app.S.Profiles[0], app.S.FindForProcess("xlogo", true));   // what Pro would choose
                    SettingsForm f = Ui.OpenGeneral(app);
                    Assert.False(Ui.Find<Button>(f, b => b.Text == L.T("profile.add")).Enabled);
                    Button remove = Ui.Find<Button>(f, b => b.Text == L.T("profile.remove"));
                    // Remove is hidden on the General tab and appears after switching to tab index
                    // 2.
                    Assert.False(remove.Visible);
                    Ui.Find<TabControl>(f).SelectedIndex = 2;
                    Assert.True(remove.Visible);
                    TextBox proc = Ui.Find<TextBox>(f, t => t.Text == "xlogo");
                    // The box takes the focus before its text changes; closing the window must
                    // still store the typed program.
                    proc.Focus();
                    proc.Text = "xcalc";
                    f.Close();   // to the tray: the typed program is kept
                    Assert.Equal("xcalc", Settings.Load().Profiles[0].Process);
                    app.ShowSettings();
                    // The answerer starts before the click because the message box blocks inside
                    // PerformClick; its timer answers Yes and records the text.
                    var asked = Ui.AnswerMessageBoxes(DialogResult.Yes);
                    remove.PerformClick();
                    // Exactly one question was asked, naming the profile.
                    Assert.Equal(new[] { string.Format(L.T("profile.removeAsk"), "Logo") }, asked);
                    Assert.Empty(Settings.Load().Profiles);
                }
                finally { app.Exit(); x.Kill(); }
            });
        }

        // spotlight and cursor following are locked in the settings and do nothing in Free.
        [Fact]
        public void ProOptionsAreLockedAndWithoutEffectInFree()
        {
            Ui.Run(() =>
            {
                var pre = new Settings();
                // Shade and horizontal following are both saved as on, so any effect they had in
                // Free would show below.
                pre.Default.ShadeOn = pre.Default.FollowH = true;
                pre.Save();
                Process x;
                Ui.Xlogo(out x);
                AppController app = Ui.Start();
                try
                {
                    RulerSet s = Ui.Active(app);
                    Ui.ClickTray(app, "tray.h");
                    Assert.True(Ui.Until(() => s.H.Visible));
                    int? pos = s.H.ScreenPos;
                    Ui.Pointer(300, 200);   // still over xlogo
                    // The ruler stays where it was after the pointer moves, so following is off.
                    Assert.Equal(pos, s.H.ScreenPos);
                    Assert.False(s.Shade.Visible);
                    // SyncMenu is called by reflection so the menu item shows the current state
                    // before it is checked.
                    typeof(AppController).GetMethod("SyncMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
                    ToolStripMenuItem shade = Ui.Get<ToolStripMenuItem>(app, "_miShade");
                    Assert.False(shade.Enabled || shade.Checked);
                    Assert.EndsWith("(Pro)", shade.Text);
                    app.ShowSettings();
                    GroupBox pro = Ui.Find<GroupBox>(Ui.SettingsWindow(app), g => g.Text.StartsWith(L.T("pro.group")));
                    Assert.False(pro.Enabled);
                    Assert.EndsWith(L.T("pro.locked"), pro.Text);
                }
                finally { app.Exit(); x.Kill(); }
            });
        }

        // no hotkey works in Free, and the hotkey settings are locked.
        [Fact]
        public void HotkeysDoNothingInFree()
        {
            Ui.Run(() =>
            {
                Process x;
                Ui.Xlogo(out x);
                AppController app = Ui.Start(tray: false);
                try
                {
                    NativeWindow hk = Ui.Get<NativeWindow>(app, "_hk");
                    // 0x0312 is WM_HOTKEY; it is delivered with id 1 straight to the hotkey
                    // window's WndProc, so no key press or registration is needed.
                    Message ctrlAltH = Message.Create(hk.Handle, 0x0312, (IntPtr)1, IntPtr.Zero);
                    hk.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hk, new object[] { ctrlAltH });
                    Ui.Pump(100);
                    Assert.False(Ui.Active(app).H.RulerOn);
                    // The hotkey is ignored, and no registration failure is reported.
                    Assert.Empty(app.HotkeyFailures);
                    GroupBox box = Ui.Find<GroupBox>(Ui.OpenGeneral(app), g => g.Text.StartsWith(L.T("gen.hotkeys")));
                    Assert.False(box.Enabled);
                }
                finally { app.Exit(); x.Kill(); }
            });
        }
    }
}
