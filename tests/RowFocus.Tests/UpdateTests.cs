/*
 * Runs update checks against a stub site in a separate process. Setup makes a temp folder with a
 * 4096-byte setup.exe. Serve starts the stub there with the version to offer and waits for its
 * port. Check starts a check and waits for the status text to leave the checking message. The
 * tests then inspect the UpdateForm, the saved settings and the status for a newer, skipped,
 * tampered, unreachable or same version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ScreenRuler.Tests
{
    // Against stubs/update-site on the port that ROWFOCUS_SITE names (README's test command sets it).
    public class UpdateTests
    {
        /// <summary>
        /// Serve passes this port to the stub and polls it; without the variable it is 8765 on
        /// loopback.
        /// </summary>
        private static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("ROWFOCUS_SITE") ?? "http://127.0.0.1:8765/rowfocus");

        private static Process Serve(string dir, string version, string setup, string revoked = "")
        {
            var psi = new ProcessStartInfo(Path.Combine(Ui.Repo, "stubs", "update-site", "serve"), version + " " + setup + " " + Site.Port) { WorkingDirectory = dir, UseShellExecute = false };
            // Comma-separated serials that the app later reports as revoked, as
            // CheckFindsTheNewerVersion asserts; empty means none.
            psi.EnvironmentVariables["REVOKED"] = revoked;
            Process p = Process.Start(psi);
            // Ready once a TCP connect succeeds; each refused connect just retries until Ui.Until
            // gives up.
            Assert.True(Ui.Until(() => { try { new TcpClient("127.0.0.1", Site.Port).Close(); return true; } catch { return false; } }));
            return p;
        }

        private static string Setup(out string dir)
        {
            // A new GUID-named folder per call, so tests share no files.
            dir = Path.Combine(Path.GetTempPath(), "rowfocus-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string setup = Path.Combine(dir, "setup.exe");
            File.WriteAllBytes(setup, new byte[4096]);
            return setup;
        }

        private static string Check(AppController app)
        {
            string status = null;
            // The callback receives each status text, and the last one assigned is returned.
            app.CheckUpdatesNow(t => status = t);
            // Waits up to 20 seconds; an empty status also ends the wait.
            Assert.True(Ui.Until(() => status != L.T("upd.checking"), 20000));
            return status;
        }

        // "Check for updates" opens the dialog with the notes, applies revoked serials, and Skip is kept.
        [Fact]
        public void CheckFindsTheNewerVersion()
        {
            Ui.Run(() =>
            {
                string setup = Setup(out string dir);
                Process site = Serve(dir, "1.0.1", setup, "77,78");
                AppController app = Ui.Start();
                try
                {
                    // An empty status means a newer version was found and shown in the dialog
                    // rather than as text.
                    Assert.Equal("", Check(app));
                    UpdateForm u = Application.OpenForms.OfType<UpdateForm>().Single();
                    Assert.Contains("RowFocus 1.0.1", Ui.Find<TextBox>(u).Text);
                    // The 77,78 passed to Serve now show as revoked in the app's settings.
                    Assert.True(app.S.IsRevoked(77) && app.S.IsRevoked(78));
                    Ui.Click(u, "upd.skip");
                    Assert.True(u.IsDisposed);
                    // Read back from disk, so the skip is saved, not just held in memory.
                    Assert.Equal("1.0.1", Settings.Load().SkipVersion);
                }
                finally { app.Exit(); site.Kill(); }
            });
        }

        // The automatic check runs at most once a day, and stays quiet about a skipped version.
        [Fact]
        public void AutomaticCheckRunsAtMostOnceADay()
        {
            Ui.Run(() =>
            {
                string setup = Setup(out string dir);
                Process site = Serve(dir, "1.0.1", setup);
                AppController app = Ui.Start();
                try
                {
                    MethodInfo auto = typeof(AppController).GetMethod("AutoCheckUpdates", BindingFlags.NonPublic | BindingFlags.Instance);
                    // 23 hours ago is inside the day, so the call must leave the stamp alone and
                    // open nothing.
                    DateTime recent = DateTime.UtcNow.AddHours(-23);
                    app.S.LastUpdateCheckUtc = recent;
                    auto.Invoke(app, null);
                    // A fixed pump rather than Until, because it waits for something that must not
                    // happen.
                    Ui.Pump(1500);
                    Assert.Equal(recent, app.S.LastUpdateCheckUtc);
                    Assert.Empty(Application.OpenForms.OfType<UpdateForm>());

                    app.S.SkipVersion = "1.0.1";
                    // 25 hours is past the day, so the check runs and restamps. recent+22h is
                    // about an hour ago, and only a fresh stamp can be later.
                    app.S.LastUpdateCheckUtc = DateTime.UtcNow.AddHours(-25);
                    auto.Invoke(app, null);
                    Assert.True(Ui.Until(() => app.S.LastUpdateCheckUtc > recent.AddHours(22), 20000));
                    Ui.Pump(200);
                    // The check ran, yet the skipped 1.0.1 opened no dialog.
                    Assert.Empty(Application.OpenForms.OfType<UpdateForm>());

                    app.S.SkipVersion = "";
                    app.S.LastUpdateCheckUtc = DateTime.UtcNow.AddHours(-25);
                    // With the skip cleared, the same offer opens the dialog.
                    auto.Invoke(app, null);
                    Assert.True(Ui.Until(() => Application.OpenForms.OfType<UpdateForm>().Any(), 20000));
                }
                finally { app.Exit(); site.Kill(); }
            });
        }

        // A file that differs from the signed manifest, a manifest changed after signing, the same version, no site.
        [Fact]
        public void TamperedFileOrManifestIsRefused()
        {
            Ui.Run(() =>
            {
                string setup = Setup(out string dir);
                Process site = Serve(dir, "1.0.1", setup);
                AppController app = Ui.Start();
                try
                {
                    Check(app);
                    UpdateForm u = Application.OpenForms.OfType<UpdateForm>().Single();
                    // 4095 zeros plus "x" keeps the 4096-byte length but changes the last byte, so
                    // the size alone does not reveal the change.
                    File.WriteAllBytes(setup, new byte[4095]);
                    File.AppendAllText(setup, "x");
                    Ui.Click(u, "upd.install");
                    Label status = Ui.Get<Label>(u, "_status");
                    Assert.True(Ui.Until(() => status.Text == L.T("upd.badFile"), 20000));
                    u.Close();

                    string manifest = Path.Combine(dir, "rowfocus", "version.json");
                    // Changing the version in the served version.json after signing must fail the
                    // signature check.
                    File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"1.0.1\"", "\"1.0.2\""));
                    Assert.Equal(L.T("upd.failed") + " (bad signature)", Check(app));
                    site.Kill();
                    site.WaitForExit();
                    // With the stub stopped, only the failure prefix is asserted; the detail that
                    // follows is not fixed here.
                    Assert.StartsWith(L.T("upd.failed"), Check(app));

                    site = Serve(dir, Updater.Current + ".0", setup);   // the same version, with a revision
                    // The current version with a .0 revision added is not newer, so the status
                    // reports the current version as the latest.
                    Assert.Equal(string.Format(L.T("upd.latest"), Updater.Current), Check(app));
                }
                finally { app.Exit(); site.Kill(); }
            });
        }
    }
}
