/*
 * Tests the settings and licence model. One test checks a full round trip through settings.txt,
 * and another checks the choice of profile by process name and the Pro flag. A third checks
 * signature verification with a signature made by openssl, and the last checks key extraction and
 * parsing. Only the first runs inside Ui.Run, which gives it a fresh settings folder; the others
 * run directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using Xunit;

namespace ScreenRuler.Tests
{
    public class ModelTests
    {
        // Every setting survives a save and a load, named profiles with their ids included.
        [Fact]
        public void SettingsSurviveSaveAndLoad()
        {
            Ui.Run(() =>
            {
                var s = new Settings { Language = "cs", HotkeysEnabled = false, AutoUpdate = false, SkipVersion = "1.2.3", TrayHintShown = true, LicenseKey = "RF-a.b", HandleFracTop = 0.125, HandleFracSide = 0.75 };
                s.LastUpdateCheckUtc = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc);
                s.Calib[@"\\.\DISPLAY2"] = 37.8;
                // 4000000000 is above int.MaxValue, so the revoked ids must be kept as uint.
                s.Revoked.UnionWith(new uint[] { 5, 4000000000 });
                s.Default.H.Thickness = 33;
                s.Default.V.RulerColor = Color.FromArgb(10, 20, 30);
                s.Default.StepPx = 9;
                // A name containing " = " checks that the text format does not split it.
                s.Profiles.Add(new Profile { Id = 3, Name = "Notes = mine", Process = "winword", ShadeColor = Color.Navy, FollowV = true });
                s.Profiles[0].H.CenterLine = true;
                s.Save();
                string saved = File.ReadAllText(Path.Combine(Settings.Dir, "settings.txt"));

                Settings t = Settings.Load();
                Assert.Equal(3, t.Profiles[0].Id);
                Assert.Equal("Notes = mine", t.Profiles[0].Name);
                Assert.Equal(DateTimeKind.Utc, t.LastUpdateCheckUtc.Kind);
                Assert.Equal(37.8, t.Calib[@"\\.\DISPLAY2"]);
                Assert.True(t.IsRevoked(4000000000));
                t.Save();
                // Saving the loaded settings must give the same text, so nothing is lost or
                // reordered in the round trip.
                Assert.Equal(saved, File.ReadAllText(Path.Combine(Settings.Dir, "settings.txt")));
            });
        }

        // Pro picks the program's own profile; Free, an unknown program or no match gets Default.
        [Fact]
        public void FindForProcessChoosesTheProfile()
        {
            var s = new Settings();
            var logo = new Profile { Id = 2, Process = "xlogo" };
            // A profile with no process comes first, so the empty name below also shows that it
            // does not match.
            s.Profiles.Add(new Profile { Id = 3 });   // a new profile, no process yet
            s.Profiles.Add(logo);
            Assert.Same(logo, s.FindForProcess("xlogo", true));
            // With the Pro flag false, the matching profile is ignored and Default is returned.
            Assert.Same(s.Default, s.FindForProcess("xlogo", false));
            Assert.Same(s.Default, s.FindForProcess("", true));
            Assert.Same(s.Default, s.FindForProcess("xterm", true));
        }

        private static string SignWithReleaseKey(string text)
        {
            // openssl signs standard input with SHA-256 and the private key in the repository's
            // stubs folder, writing the raw signature bytes.
            var psi = new ProcessStartInfo("openssl", "dgst -sha256 -sign " + Path.Combine(Ui.Repo, "stubs", "update-site", "release.pem"))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            Process p = Process.Start(psi);
            byte[] data = Encoding.UTF8.GetBytes(text);
            p.StandardInput.BaseStream.Write(data, 0, data.Length);
            // Closing stdin ends the input so openssl writes the signature; stdout is read to the
            // end before WaitForExit.
            p.StandardInput.Close();
            var sig = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(sig);
            p.WaitForExit();
            return Convert.ToBase64String(sig.ToArray());
        }

        // Release signatures verify only over the exact text; they don't make a licence key.
        [Fact]
        public void ReleaseSignatureVerifiesOnlyTheSignedTextAndMakesNoLicence()
        {
            string text = License.UpdatePayload2("1.0.1", "http://127.0.0.1/rowfocus/a.exe", "ab", 10, new Dictionary<string, string> { { "en", "x" } }, new List<uint> { 7 });
            string sig = SignWithReleaseKey(text);
            Assert.True(License.VerifyText(text, sig));
            // One changed character in the text fails verification, and input that is not base64
            // returns false without throwing.
            Assert.False(License.VerifyText(text.Replace("1.0.1", "1.0.2"), sig));
            Assert.False(License.VerifyText(text, "not base64!"));

            // Builds a key in the RF-payload.signature form with unpadded base64url ('-' and '_'),
            // signed with the release key; TryParse must reject it and leave info null.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("1|2026-01-01|Me")).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string key = "RF-" + payload + "." + SignWithReleaseKey("1|2026-01-01|Me").TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.False(License.TryParse(key, out License.Info info));
            Assert.Null(info);
        }

        // The key is found in a link or pasted text; nothing else passes for one, and parsing never throws.
        [Fact]
        public void ExtractFindsTheKeyAndTryParseRefusesTheRest()
        {
            // Extract takes the key from a query parameter and trims the whitespace around pasted
            // text.
            Assert.Equal("RF-abc.d_e", License.Extract("https://ixtenor.pro/rowfocus/activate?key=RF-abc.d_e&lang=cs"));
            Assert.Equal("RF-abc.d-e", License.Extract("  RF-abc.d-e \r\n"));
            Assert.Null(License.Extract(null));
            Assert.Null(License.Extract(""));
            Assert.Null(License.Extract("no key here"));
            // Null, empty, missing parts, an extra dot, characters outside the alphabet and a
            // wrong prefix all give false.
            foreach (string bad in new[] { null, "", "RF-", "RF-abc", "RF-a.b.c", "RF-***.???", "XX-abc.def" })
                Assert.False(License.TryParse(bad, out _));
        }
    }
}
