using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ScreenRuler
{
    // where a bar sits on the screen it measures
    internal enum Edge { Top, Left, Right }

    // what the settings screen needs from the host
    internal interface IHost
    {
        Settings S { get; }
        bool Pro { get; }
        License.Info LicenseInfo { get; }
        RulerSet SetFor(Profile p);
        void SetRuler(RulerForm r, bool on, bool fromHandle = false);
        void HideToTray();
        void Exit();
        void RebuildSettings(int selectProfileId);
        bool ActivateLicense(string key);
        void RemoveLicense();
        string RemovedKey { get; }
        bool IsRevokedKey(string key);
        IList<string> HotkeyFailures { get; }
        void ApplyHotkeys();
        void LanguageChanged();
        void RemoveProfile(Profile p);
        void CheckUpdatesNow(Action<string> status);
    }
}
