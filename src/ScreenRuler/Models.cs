/*
 * Defines the ruler configuration and how it is stored. Settings owns a Default profile with Id 1
 * and a list of per-process Profiles, each holding horizontal and vertical RulerStyle objects.
 * Load and Save map public fields to key=value lines by reflection, so a new public field of a
 * supported type is persisted without extra code. RaiseChanged saves to disk before notifying
 * Changed subscribers. IHost is the surface a settings screen calls to read state and drive the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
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

    // look of one ruler
    internal sealed class RulerStyle
    {
        public bool Enabled = true;
        public int Thickness = 28;
        public int OpacityPct = 40;
        public Color RulerColor = Color.Gold;
        public bool TicksMm = true, TicksCm = true, Numbers = true, CenterLine, ClickThrough;

        /// <summary>
        /// Fields are listed by hand, so a field added to RulerStyle is not copied until it is
        /// added here too.
        /// </summary>
        public void CopyFrom(RulerStyle other)
        {
            Enabled = other.Enabled; Thickness = other.Thickness; OpacityPct = other.OpacityPct; RulerColor = other.RulerColor;
            TicksMm = other.TicksMm; TicksCm = other.TicksCm; Numbers = other.Numbers; CenterLine = other.CenterLine; ClickThrough = other.ClickThrough;
        }
    }

    // one profile: Default, or one per program (Pro)
    internal sealed class Profile
    {
        public int Id;
        public bool IsDefault;
        public string Name = "", Process = "";
        /// <summary>
        /// The vertical ruler starts disabled, so a new profile shows only the horizontal one.
        /// </summary>
        public RulerStyle H = new RulerStyle(), V = new RulerStyle { Enabled = false };
        public bool ShadeOn, ShadeCross, ShadeHideRuler, FollowH, FollowV;
        public int ShadeOpacityPct = 60;
        public Color ShadeColor = Color.Black;
        public int StepPx = 4;
    }

    // settings kept in %APPDATA%\RowFocus\settings.txt, one key=value a line; profiles as p<Id>.<field>
    internal sealed class Settings
    {
        /// <summary>
        /// The path is rebuilt on each access rather than cached.
        /// </summary>
        public static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RowFocus"); } }
        private static string FilePath { get { return Path.Combine(Dir, "settings.txt"); } }

        public string Language = DefaultLanguage();
        public Dictionary<string, double> Calib = new Dictionary<string, double>();   // device → px/cm
        public bool HotkeysEnabled = true, AutoUpdate = true, TrayHintShown;
        public string SkipVersion = "", LicenseKey = "";
        public DateTime LastUpdateCheckUtc;
        /// <summary>
        /// Revoked serials are saved as one comma-separated line and reloaded with uint.Parse.
        /// </summary>
        public HashSet<uint> Revoked = new HashSet<uint>();
        public double HandleFracTop = 0.5, HandleFracSide = 0.5;
        public Profile Default = new Profile { Id = 1, IsDefault = true };
        public List<Profile> Profiles = new List<Profile>();

        public event Action Changed;

        public void RaiseChanged()
        {
            // Saving first means handlers see state that is already on disk. If Save throws, no
            // handler runs.
            Save();
            var a = Changed;
            if (a != null) a();
        }

        public bool IsRevoked(uint serial) { return Revoked.Contains(serial); }

        /// <summary>
        /// A calibrated value is stored in px/cm and divided by 10. Without one, screen DPI is
        /// used: 96 dpi gives 96 / 25.4 ≈ 3.78 px/mm.
        /// </summary>
        public double PixelsPerMm(string device)
        {
            double pxcm;
            if (device != null && Calib.TryGetValue(device, out pxcm)) return pxcm / 10;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 25.4;   // automaticky z DPI
        }

        public Profile FindForProcess(string process, bool pro)
        {
            // The first profile whose Process equals the name exactly wins. Without Pro, or with
            // an empty name, the result is always Default.
            if (pro && !string.IsNullOrEmpty(process))
                foreach (Profile p in Profiles) if (p.Process == process) return p;
            return Default;
        }

        private static string DefaultLanguage()
        {
            string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // The UI culture's two-letter code is used only if it appears as the first entry of
            // some L.Languages row.
            foreach (string[] l in L.Languages) if (l[0] == two) return two;
            return "en";
        }

        public static Settings Load()
        {
            var s = new Settings();
            if (!File.Exists(FilePath)) return s;
            // The sorted dictionary orders profiles by Id, whatever order their lines appear in
            // the file.
            var named = new SortedDictionary<int, Profile>();
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                // Lines without '=' or starting with it are skipped. The value keeps any later '='
                // characters.
                if (eq <= 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                try
                {
                    // Example: "calib.X=37.8" stores 37.8 px/cm under device "X".
                    if (k.StartsWith("calib.")) s.Calib[k.Substring(6)] = double.Parse(v, CultureInfo.InvariantCulture);
                    else if (k == "Revoked") { foreach (string r in v.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) s.Revoked.Add(uint.Parse(r)); }
                    else if (k.Length > 1 && k[0] == 'p' && char.IsDigit(k[1]))
                    {
                        // "p3.H.Thickness=30" gives id 3 and field path "H.Thickness". A p-key
                        // without a dot makes Substring throw, and the catch below drops the line.
                        int dot = k.IndexOf('.'), id = int.Parse(k.Substring(1, dot - 1));
                        Profile p;
                        // Id 1 always maps to Default, so it is never added to Profiles.
                        if (id == 1) p = s.Default;
                        else if (!named.TryGetValue(id, out p)) named[id] = p = new Profile { Id = id };
                        Set(p, k.Substring(dot + 1), v);
                    }
                    else Set(s, k, v);
                }
                catch { }   // poškozený řádek → výchozí hodnota
            }
            // Profiles keeps the ascending Id order of the sorted dictionary.
            s.Profiles.AddRange(named.Values);
            return s;
        }

        public void Save()
        {
            var lines = new List<string>();
            Write(lines, "", this);
            // The "R" format round-trips, so a calibration reloads as exactly the same double.
            foreach (KeyValuePair<string, double> c in Calib) lines.Add("calib." + c.Key + "=" + c.Value.ToString("R", CultureInfo.InvariantCulture));
            lines.Add("Revoked=" + string.Join(",", Revoked));
            // Default is written first with prefix "p1.", and Load maps that prefix back to
            // Default.
            foreach (Profile p in new[] { Default }.Concat(Profiles)) Write(lines, "p" + p.Id + ".", p);
            Directory.CreateDirectory(Dir);
            string path = FilePath, tmp = path + ".tmp";
            File.WriteAllLines(tmp, lines, Encoding.UTF8);   // a write cut short leaves the old file whole
            // File.Replace requires an existing target, so the first save moves the temp file into
            // place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }

        // public fields of simple types (and RulerStyle, nested) ↔ key=value
        private static void Write(List<string> lines, string prefix, object o)
        {
            // Only public instance fields are visited. Dictionaries, sets, lists and Profile
            // values match none of the tests below and are written by Save itself.
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v = f.GetValue(o);
                // RulerStyle fields recurse with an extended prefix such as "p1.H.". Colors are
                // written as 8 hex ARGB digits, e.g. Gold as FFFFD700. DateTime uses the
                // round-trip "o" format.
                if (v is RulerStyle) Write(lines, prefix + f.Name + ".", v);
                else if (v is Color) lines.Add(prefix + f.Name + "=" + ((Color)v).ToArgb().ToString("X8"));
                else if (v is DateTime) lines.Add(prefix + f.Name + "=" + ((DateTime)v).ToString("o"));
                else if (v == null || v is string || v.GetType().IsPrimitive) lines.Add(prefix + f.Name + "=" + Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Walks a dotted path one field at a time: "H.Thickness" finds H, then recurses into that
        /// RulerStyle with "Thickness". Unknown names are ignored. A parse failure throws up to
        /// Load, which leaves the default value in place.
        /// </summary>
        private static void Set(object o, string path, string v)
        {
            int dot = path.IndexOf('.');
            FieldInfo f = o.GetType().GetField(dot < 0 ? path : path.Substring(0, dot));
            if (f == null) return;
            if (dot >= 0) { Set(f.GetValue(o), path.Substring(dot + 1), v); return; }
            // HexNumber parsing accepts all 8 digits into an int, so alpha FF comes back as a
            // negative value that FromArgb takes unchanged.
            if (f.FieldType == typeof(Color)) f.SetValue(o, Color.FromArgb(int.Parse(v, NumberStyles.HexNumber)));
            else if (f.FieldType == typeof(DateTime)) f.SetValue(o, DateTime.Parse(v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
            else f.SetValue(o, Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture));
        }
    }
}
