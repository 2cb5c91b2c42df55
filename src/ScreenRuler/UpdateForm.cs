/*
 * Shows an available update and, on Install, downloads the setup file with WebClient into a fresh
 * temp folder. It checks the file's size and SHA-256 against the Info record, then starts it and
 * exits the app. A WinForms timer polls every five seconds and cancels the transfer once no
 * progress has arrived for StallMs. Success, cancellation and error all end in
 * DownloadFileCompleted. Failures delete the folder and go through Fail, which re-enables the
 * buttons for a retry. Closing the form stops the timer and cancels any running transfer.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ScreenRuler
{
    // Update dialog with progress; download through a background thread
    internal sealed class UpdateForm : Form
    {
        // WebClient's timeout resets on partial transfers,
        // so a slow trickle could keep the connection open forever
        private const int StallMs = 60000;

        private readonly Updater.Info _info;
        private readonly Settings _s;
        private readonly Action _exitApp;
        private readonly bool _activate; // startup = no focus steal
        private readonly Button _install, _later, _skip;
        private readonly ProgressBar _bar;
        private readonly Label _status;
        private readonly System.Windows.Forms.Timer _stall;
        /// <summary>
        /// A new WebClient is created for each attempt and stays null until the first Install
        /// click.
        /// </summary>
        private System.Net.WebClient _wc;
        /// <summary>
        /// _dir is null whenever there is no download folder left to delete.
        /// </summary>
        private string _dir, _file;
        /// <summary>
        /// Written by the progress handler and read by the timer; both run on the UI thread.
        /// </summary>
        private DateTime _lastProgress;
        /// <summary>
        /// Distinguishes a cancel from the stall timer, which reports a timeout, from other
        /// cancels, which report nothing.
        /// </summary>
        private bool _stalled;

        public UpdateForm(Updater.Info info, Settings s, Action exitApp, bool activate)
        {
            _info = info; _s = s; _exitApp = exitApp; _activate = activate;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = L.T("upd.title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The dialog is kept on top only when it was opened with activation.
            TopMost = activate;
            ClientSize = new Size(520, 330); Font = new Font("Segoe UI", 9F);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Controls.Add(new Label
            {
                Text = string.Format(L.T("upd.available"), info.VersionText, Updater.Current),
                Location = new Point(12, 12), Size = new Size(496, 40),
                Font = new Font(Font, FontStyle.Bold)
            });
            Controls.Add(new Label { Text = L.T("upd.whatsnew"), Location = new Point(12, 56), AutoSize = true });
            // Notes are normalised to CRLF for the multiline TextBox. Collapsing "\r\n" to "\n"
            // first stops existing CRLFs from turning into "\r\r\n".
            Controls.Add(new TextBox
            {
                Text = (info.Notes ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Location = new Point(12, 76), Size = new Size(496, 160),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical
            });
            _bar = new ProgressBar { Location = new Point(12, 244), Size = new Size(496, 14), Visible = false };
            _status = new Label { Location = new Point(12, 262), Size = new Size(496, 20), ForeColor = SystemColors.GrayText };
            Controls.Add(_bar);
            Controls.Add(_status);

            _install = new Button { Text = L.T("upd.install"), Location = new Point(12, 290), Size = new Size(150, 30), Font = new Font(Font, FontStyle.Bold) };
            _later = new Button { Text = L.T("upd.later"), Location = new Point(168, 290), Size = new Size(120, 30) };
            _skip = new Button { Text = L.T("upd.skip"), Location = new Point(294, 290), Size = new Size(214, 30) };
            Controls.AddRange(new Control[] { _install, _later, _skip });
            // Enter and Esc both pick Later, so a stray key press never starts a download.
            AcceptButton = _later;
            CancelButton = _later;

            _install.Click += delegate { Download(); };
            _later.Click += delegate { Close(); };
            _skip.Click += delegate
            {
                // Save is called directly rather than RaiseChanged, so Changed subscribers are not
                // notified.
                _s.SkipVersion = _info.VersionText;
                _s.Save();
                Close();
            };

            // With a 5 s poll, a stall is detected between 60 and 65 s after the last progress
            // event.
            _stall = new System.Windows.Forms.Timer { Interval = 5000 };
            _stall.Tick += delegate
            {
                if (_wc == null) return;
                if ((DateTime.UtcNow - _lastProgress).TotalMilliseconds < StallMs) return;
                _stalled = true;
                // CancelAsync ends in DownloadFileCompleted with Cancelled set.
                try { _wc.CancelAsync(); } catch { }
            };
        }

        protected override bool ShowWithoutActivation { get { return !_activate; } }

        private void Download()
        {
            // Later stays enabled during the download, so the user can still close the dialog.
            _install.Enabled = _skip.Enabled = false;
            _bar.Visible = true; _bar.Value = 0;
            // Deletes the previous attempt's folder before a new one is created.
            Cleanup();
            CleanupOld();
            // A new GUID per attempt keeps each download in its own folder.
            _dir = Path.Combine(Path.GetTempPath(), "RowFocus_upd_" + Guid.NewGuid().ToString("N"));
            _file = Path.Combine(_dir, "RowFocus_Setup_" + _info.VersionText + ".exe");
            _stalled = false;
            _lastProgress = DateTime.UtcNow;
            _wc = new System.Net.WebClient();
            _wc.Headers[System.Net.HttpRequestHeader.UserAgent] = "RowFocus/" + Updater.Current;
            _wc.DownloadProgressChanged += delegate(object o, System.Net.DownloadProgressChangedEventArgs e)
            {
                _lastProgress = DateTime.UtcNow;
                // Clamped to 0–100, because ProgressBar.Value throws outside Minimum..Maximum.
                _bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                _status.Text = string.Format(L.T("upd.downloading"), e.ProgressPercentage);
            };
            _wc.DownloadFileCompleted += delegate(object o, System.ComponentModel.AsyncCompletedEventArgs e)
            {
                _stall.Stop();
                // If the form is already gone, only the downloaded folder is removed.
                if (IsDisposed) { Cleanup(); return; }
                if (e.Cancelled)
                {
                    Cleanup();
                    if (_stalled) Fail(L.T("upd.failed") + " (timeout)");
                    return;
                }
                if (e.Error != null)
                {
                    Cleanup();
                    Fail(L.T("upd.failed") + " " + e.Error.Message);
                    return;
                }
                Install();
            };
            try
            {
                Directory.CreateDirectory(_dir);
                _stall.Start();
                // The call returns at once. Exceptions raised while starting, such as a bad Uri or
                // a failed folder creation, are caught below.
                _wc.DownloadFileAsync(new Uri(_info.Url), _file);
            }
            catch (Exception ex)
            {
                _stall.Stop();
                Cleanup();
                Fail(L.T("upd.failed") + " " + ex.Message);
            }
        }

        private void Install()
        {
            try
            {
                // verify the actual file, not the stat recorded at download
                using (var fs = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The hash is compared as an exact string with the Info value, after the
                    // length check.
                    if (fs.Length != _info.Size || Updater.Sha256Hex(fs) != _info.Sha256)
                    {
                        // The stream is closed before Cleanup, so the open handle cannot block
                        // deleting the folder.
                        fs.Dispose();
                        Cleanup();
                        Fail(L.T("upd.badFile"));
                        return;
                    }
                    var psi = new System.Diagnostics.ProcessStartInfo(_file, "/S /UPDATE");
                    psi.UseShellExecute = true;
                    System.Diagnostics.Process.Start(psi);
                }
                // The setup file's folder is not deleted here, because the started process runs
                // from it.
                Close();
                _exitApp(); // files can only be replaced from outside
            }
            catch (Exception ex)
            {
                Cleanup();
                Fail(string.Format(L.T("upd.runFailed"), ex.Message));
            }
        }

        private void Fail(string msg)
        {
            // Does nothing after the form is disposed, e.g. when a late completion arrives.
            if (IsDisposed) return;
            _status.Text = msg;
            _status.ForeColor = Color.Firebrick;
            _bar.Visible = false;
            _install.Enabled = _skip.Enabled = true;
        }

        // directories left by force-ended downloads (timeout / exit)
        private static void CleanupOld()
        {
            try
            {
                // Only folders older than 24 hours are removed, so younger ones, such as another
                // running download, are kept. Every error is swallowed.
                foreach (string path in Directory.GetDirectories(Path.GetTempPath(), "RowFocus_upd_*"))
                    if ((DateTime.UtcNow - Directory.GetCreationTimeUtc(path)).TotalHours > 24)
                        try { Directory.Delete(path, true); } catch { }
            }
            catch { }
        }

        private void Cleanup()
        {
            // Can be called repeatedly: after the first call _dir is null and nothing more
            // happens.
            if (_dir != null)
            {
                try { Directory.Delete(_dir, true); } catch { }
                _dir = null;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // stop the guard first so it cannot cancel a download being disposed
            _stall.Stop();
            _stall.Dispose();
            if (_wc != null)
            {
                // The cancel makes the completion handler see IsDisposed and delete the folder.
                try { _wc.CancelAsync(); } catch { }
                _wc.Dispose();
            }
            base.OnFormClosed(e);
        }
    }
}
