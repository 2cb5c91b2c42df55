/*
 * Wraps the user32 calls the ruler needs. They find the foreground window and its top-level root
 * and read a window's rectangle, title, class and owning process. They also raise forms to the
 * top, register hotkeys and read or write the extended style word. ListAppWindows walks all
 * top-level windows and keeps the visible, titled ones of other processes that are not desktop or
 * taskbar shells. It returns handle, title and lower-case process name for each.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenRuler
{
    /// <summary>Volání user32 (a nic jiného): cílové okno, jeho obdélník, titulek a proces, topmost a hotkeys.</summary>
    internal static class Native
    {
        /// <summary>
        /// GWL_EXSTYLE selects the extended style word for Get/SetWindowLong; RulerForm toggles the
        /// two flags in it for click-through.
        /// </summary>
        public const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_LAYERED = 0x80000;
        private const uint GA_ROOT = 2, SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Read once at type initialization; IsOwnWindow compares each window's owner id against
        /// it.
        /// </summary>
        private static readonly int OwnPid = Process.GetCurrentProcess().Id;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
        private delegate bool EnumWindowsProc(IntPtr h, IntPtr lParam);

        [DllImport("user32.dll", ExactSpelling = true)] public static extern nint GetForegroundWindow();
        [DllImport("user32.dll", ExactSpelling = true)] private static extern nint GetAncestor(nint h, uint flags);
        [DllImport("user32.dll", ExactSpelling = true)] public static extern bool IsWindow(nint h);
        [DllImport("user32.dll", ExactSpelling = true)] public static extern bool IsIconic(nint h);
        [DllImport("user32.dll", ExactSpelling = true)] public static extern bool IsWindowVisible(nint h);
        [DllImport("user32.dll", ExactSpelling = true)] private static extern bool GetWindowRect(nint h, out RECT r);
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint h, StringBuilder s, int max);
        [DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint h, StringBuilder s, int max);
        [DllImport("user32.dll", ExactSpelling = true)] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
        [DllImport("user32.dll", ExactSpelling = true)] private static extern nint GetShellWindow();
        [DllImport("user32.dll", ExactSpelling = true)] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll", ExactSpelling = true)] public static extern bool AllowSetForegroundWindow(int pid);
        [DllImport("user32.dll", ExactSpelling = true)] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll", ExactSpelling = true)] public static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);
        [DllImport("user32.dll", ExactSpelling = true)] public static extern bool UnregisterHotKey(IntPtr h, int id);
        [DllImport("user32.dll", ExactSpelling = true)] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll", ExactSpelling = true, EntryPoint = "GetWindowLongW")] public static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("user32.dll", ExactSpelling = true, EntryPoint = "SetWindowLongW")] public static extern int SetWindowLong(IntPtr h, int index, int value);

        /// <summary>
        /// GA_ROOT follows the parent chain, so a child control's handle maps to its top-level
        /// window.
        /// </summary>
        public static nint Root(nint h) { return GetAncestor(h, GA_ROOT); }

        public static bool TryGetRect(nint h, out Rectangle r)
        {
            r = Rectangle.Empty;
            // On failure r stays Empty and false is returned, so callers such as RulerForm.Place
            // stop early.
            if (!GetWindowRect(h, out RECT w)) return false;
            r = Rectangle.FromLTRB(w.Left, w.Top, w.Right, w.Bottom);
            return true;
        }

        public static string Title(nint h)
        {
            var sb = new StringBuilder(512);
            // The capacity includes the terminating null, so titles longer than 511 characters are
            // cut; a failed call leaves the builder empty and "" is returned.
            GetWindowTextW(h, sb, sb.Capacity);
            return sb.ToString();
        }

        private static string ClassName(nint h)
        {
            var sb = new StringBuilder(256);
            GetClassNameW(h, sb, sb.Capacity);
            return sb.ToString();
        }

        public static string ProcessName(nint h)
        {
            GetWindowThreadProcessId(h, out uint pid);
            // A pid of 0 means no owner was found, so "" is returned. If the process exits between
            // the two calls, GetProcessById throws, and that is also caught as "".
            if (pid == 0) return "";
            try { using (Process p = Process.GetProcessById((int)pid)) return p.ProcessName.ToLowerInvariant(); }
            catch { return ""; }
        }

        public static bool IsOwnWindow(nint h)
        {
            GetWindowThreadProcessId(h, out uint pid);
            // A failed lookup leaves pid 0, which does not match the own id, so an invalid handle
            // counts as foreign.
            return pid == OwnPid;
        }

        public static bool IsShellWindow(nint h)
        {
            if (h == GetShellWindow()) return true;
            string c = ClassName(h);
            // The desktop window and the primary and secondary taskbars count as shell windows, so
            // ListAppWindows leaves them out.
            return c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd" || c == "Shell_SecondaryTrayWnd";
        }

        public static void ForceForeground(IntPtr h) { SetForegroundWindow(h); }

        public static void BringTopmost(IntPtr h)
        {
            // NOMOVE and NOSIZE make the zero coordinates meaningless, so only the Z order
            // changes; NOACTIVATE leaves the focus where it is.
            SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        public static IEnumerable<Tuple<IntPtr, string, string>> ListAppWindows()
        {
            var list = new List<Tuple<IntPtr, string, string>>();
            // The callback runs synchronously inside EnumWindows, and returning true continues the
            // walk over every window.
            EnumWindows((h, l) =>
            {
                if (!IsWindowVisible(h) || IsOwnWindow(h) || IsShellWindow(h)) return true;
                string t = Title(h);
                // Untitled windows are dropped, and the process name is looked up only for windows
                // that are kept.
                if (t.Length > 0) list.Add(Tuple.Create(h, t, ProcessName(h)));
                return true;
            }, IntPtr.Zero);
            return list;
        }
    }
}
