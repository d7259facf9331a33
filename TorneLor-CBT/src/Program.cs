/*
 * Locks a Windows computer to one web exam page shown in Edge kiosk mode until the page signals it
 * is done or a technician enters a PIN. Main loads the ini settings, shows the settings dialog
 * when asked (PIN-gated once configured), then runs the kiosk window. The kiosk installs a global
 * keyboard hook, hides the taskbar and starts Edge with its own profile. A 400 ms timer then finds
 * that profile's Edge windows through WMI command lines, keeps one in front and reads marker
 * titles. A RELEASE title unlocks keys and the taskbar, while an EXIT title or a correct
 * technician PIN kills the profile's Edge and ends the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorneLor
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the single-threaded apartment on its UI thread for dialogs and the
        /// message loop.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var cfg = Config.Load();

            // Open settings on first run, or when the tech holds Shift at launch.
            bool wantSettings = string.IsNullOrEmpty(cfg.Url)
                || (Control.ModifierKeys & Keys.Shift) == Keys.Shift
                || Array.IndexOf(args, "--settings") >= 0;

            // The PIN is asked only once both a URL and a PIN hash are stored. With either one
            // empty the dialog opens directly, which is how first-run setup gets in.
            if (wantSettings && !string.IsNullOrEmpty(cfg.PinHash) && !string.IsNullOrEmpty(cfg.Url))
            {
                // Shift+launch is a back door for a student — settings need the PIN.
                var pin = Prompt.Ask("TorneLor CBT", "Technician PIN to open Settings:");
                // A cancelled prompt (null) or a wrong PIN does not exit: settings are skipped and
                // the kiosk starts with the stored configuration.
                if (pin == null || Config.Hash(pin) != cfg.PinHash) wantSettings = false;
            }

            if (wantSettings)
            {
                // SettingsForm edits and saves this same cfg object, so the kiosk below sees the
                // new URL and PIN without reloading.
                using (var settings = new SettingsForm(cfg))
                {
                    if (settings.ShowDialog() != DialogResult.OK) return; // cancel = exit
                }
            }

            // Blocks until KioskForm allows itself to close, which only Finish does before calling
            // Application.Exit.
            Application.Run(new KioskForm(cfg));
        }
    }

    // ---------------------------------------------------------------------

    class Config
    {
        /// <summary>
        /// Kept as typed; StartUrl turns it into the full address at each launch.
        /// </summary>
        public string Url = "";       // school's web address
        /// <summary>
        /// Holds the Base64 result of Hash, never the PIN itself; empty means no PIN has been set.
        /// </summary>
        public string PinHash = "";   // technician PIN — last-resort exit only
        /// <summary>
        /// Used by EdgePath only when the file at this path exists.
        /// </summary>
        public string Edge = "";      // optional path to msedge.exe

        /// <summary>
        /// The folder is shared by every user of the machine, and writing there can need
        /// administrator rights, hence the hint in SettingsForm's save error.
        /// </summary>
        static string Dir { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorneLor"); } }
        static string File { get { return System.IO.Path.Combine(Dir, "cbt-kiosk.ini"); } }

        public static Config Load()
        {
            var c = new Config();
            try
            {
                if (System.IO.File.Exists(File))
                {
                    foreach (var raw in System.IO.File.ReadAllLines(File))
                    {
                        var line = raw.Trim();
                        var eq = line.IndexOf('=');
                        // Skips lines with no '=' (eq is -1) and lines that start with '=' (eq is
                        // 0, an empty key).
                        if (eq < 1) continue;
                        // Splits at the first '=', so a value may itself hold '=':
                        // "url=a.example/?x=1" gives key "url" and value "a.example/?x=1". Unknown
                        // keys are ignored, and for a repeated key the last line wins.
                        var key = line.Substring(0, eq).Trim();
                        var val = line.Substring(eq + 1).Trim();
                        if (key == "url") c.Url = val;
                        else if (key == "pin") c.PinHash = val;
                        else if (key == "edge") c.Edge = val;
                    }
                }
            }
            // Only a missing file is a first run, where defaults apply; a file that can't be read
            // is not taken for one, or Settings would open without the PIN and overwrite it.
            catch (System.IO.FileNotFoundException) { }
            return c;
        }

        public void Save()
        {
            // Does nothing when the folder exists. Any write error propagates to the caller, which
            // reports it.
            System.IO.Directory.CreateDirectory(Dir);
            // Rewrites the whole file with all three keys, so the order and set of lines come from
            // this list and not from the old file.
            System.IO.File.WriteAllLines(File, new[] { "url=" + Url, "pin=" + PinHash, "edge=" + Edge });
        }

        /// <summary>
        /// The fixed prefix means the stored value differs from a plain SHA-256 of the PIN. Program
        /// and TechnicianExit compare through this same method, so changing the prefix invalidates
        /// every stored PIN.
        /// </summary>
        public static string Hash(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("tornelor-cbt|" + s)));
        }

        public string EdgePath()
        {
            // Search order: the configured path, then the x86 and 64-bit Program Files installs,
            // then the bare file name for the process start to resolve.
            if (!string.IsNullOrEmpty(Edge) && System.IO.File.Exists(Edge)) return Edge;
            string[] paths = {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\Microsoft\Edge\Application\msedge.exe",
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Microsoft\Edge\Application\msedge.exe" };
            foreach (var p in paths) if (System.IO.File.Exists(p)) return p;
            return "msedge.exe"; // hope it's on PATH
        }

        /// Turn whatever the tech typed into a full address, pointed at the kiosk.
        public string StartUrl()
        {
            var u = Url.Trim();
            // TrimEnd removes every trailing slash, so "a.example//" also becomes "a.example".
            if (u.EndsWith("/")) u = u.TrimEnd('/');
            // The "http" test also matches "https". Without a scheme, hosts that look local or
            // private, or that use port 8000, get http and all others get https.
            if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                u = (u.Contains("localhost") || u.StartsWith("127.") || u.StartsWith("192.168.") || u.StartsWith("10.") || u.Contains(":8000") ? "http://" : "https://") + u;
            // The case-insensitive test keeps an address already ending in "/CBT" from getting a
            // second segment.
            if (!u.EndsWith("/cbt", StringComparison.OrdinalIgnoreCase)) u += "/cbt";
            return u + "?app=kiosk";
        }
    }

    // ---------------------------------------------------------------------

    class SettingsForm : Form
    {
        /// <summary>
        /// The same instance Main hands to KioskForm, so Save's changes carry over in memory as
        /// well as to disk.
        /// </summary>
        readonly Config cfg;
        /// <summary>
        /// pin is the new PIN and pin2 its confirmation; both stay masked.
        /// </summary>
        readonly TextBox url = new TextBox(), pin = new TextBox(), pin2 = new TextBox();

        public SettingsForm(Config c)
        {
            cfg = c;
            Text = "TorneLor CBT — Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(520, 330);
            Font = new System.Drawing.Font("Segoe UI", 10F);
            BackColor = System.Drawing.Color.White;

            var title = new Label { Text = "TorneLor CBT", Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(79, 70, 229), Location = new System.Drawing.Point(20, 14), AutoSize = true };
            var sub = new Label { Text = "Exam kiosk: locks this computer to the school's CBT until the exam is over.", Location = new System.Drawing.Point(22, 52), AutoSize = true, ForeColor = System.Drawing.Color.DimGray };

            var urlLabel = new Label { Text = "School address (e.g. myschool.example)", Location = new System.Drawing.Point(22, 90), AutoSize = true };
            url.SetBounds(22, 114, 476, 28); url.Text = c.Url;

            var pinLabel = new Label { Text = "Technician PIN (last-resort exit for ICT staff)", Location = new System.Drawing.Point(22, 154), AutoSize = true };
            pin.SetBounds(22, 178, 230, 28); pin.UseSystemPasswordChar = true;
            pin2.SetBounds(268, 178, 230, 28); pin2.UseSystemPasswordChar = true;
            // The hint follows the rule in Save: a PIN is required only when none is stored yet.
            var note = new Label { Text = string.IsNullOrEmpty(c.PinHash) ? "Type it twice. At least 6 digits." : "Leave blank to keep the current PIN.", Location = new System.Drawing.Point(22, 210), AutoSize = true, ForeColor = System.Drawing.Color.DimGray };

            var ok = new Button { Text = "Save && start", Location = new System.Drawing.Point(378, 270), Size = new System.Drawing.Size(120, 36), BackColor = System.Drawing.Color.FromArgb(79, 70, 229), ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat };
            // Its DialogResult closes the dialog as Cancel, and Main then exits without starting
            // the kiosk.
            var cancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(270, 270), Size = new System.Drawing.Size(96, 36), DialogResult = DialogResult.Cancel };
            // ok has no DialogResult, so the dialog stays open when validation fails; Save sets OK
            // itself. Enter triggers Save and Esc cancels.
            ok.Click += Save; AcceptButton = ok; CancelButton = cancel;

            Controls.AddRange(new Control[] { title, sub, urlLabel, url, pinLabel, pin, pin2, note, ok, cancel });
        }

        void Save(object s, EventArgs e)
        {
            // The address must be at least 4 characters after trimming; the full form is built
            // later by StartUrl.
            if (url.Text.Trim().Length < 4) { MessageBox.Show("Type the school's address."); return; }
            // The PIN is checked when anything is typed in the first box or when no PIN is stored.
            // For example, with a stored PIN and both boxes blank, the old hash is kept, but
            // typing "12345" is rejected for its length.
            if (pin.Text.Length > 0 || string.IsNullOrEmpty(cfg.PinHash))
            {
                // The length counts any characters, not only digits.
                if (pin.Text.Length < 6) { MessageBox.Show("The technician PIN needs at least 6 characters."); return; }
                if (pin.Text != pin2.Text) { MessageBox.Show("The two PINs are different."); return; }
                cfg.PinHash = Config.Hash(pin.Text);
            }
            cfg.Url = url.Text.Trim();
            // On a write error the dialog stays open with no DialogResult, so Main does not go on
            // to the kiosk.
            try { cfg.Save(); }
            catch (Exception ex) { MessageBox.Show("Could not save settings: " + ex.Message + "\nRun once as administrator."); return; }
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    // ---------------------------------------------------------------------

    class KioskForm : Form
    {
        readonly Config cfg;
        /// <summary>
        /// The process started by the last LaunchEdge. Finish kills it in addition to the processes
        /// OurEdge finds by profile.
        /// </summary>
        Process edge;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so Watch, TechnicianExit and Finish never
        /// run at the same time.
        /// </summary>
        readonly Timer watch = new Timer();
        /// <summary>
        /// released is set once by Release and never cleared. closing becomes true only in Finish
        /// and is the only way past the FormClosing guard.
        /// </summary>
        bool released, closing;
        /// <summary>
        /// Zero while no hook is installed, including when SetWindowsHookEx fails.
        /// </summary>
        IntPtr hook = IntPtr.Zero;
        Native.LowLevelKeyboardProc proc;            // keep alive — GC must not collect it

        // Our Edge has its own profile so it never shares (or fights over) the
        // tech's normal Edge. Only processes using THIS profile are ours.
        string profile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"TorneLor\CbtKioskProfile");

        public KioskForm(Config c)
        {
            cfg = c;
            // The form is a borderless, maximized backdrop with no taskbar button behind Edge.
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = System.Drawing.Color.FromArgb(30, 27, 75);
            ShowInTaskbar = false;
            TopMost = false;            // Edge owns the screen; this just waits
            KeyPreview = true;
            var label = new Label { Text = "TorneLor CBT\nOpening the exam…", ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 22F, System.Drawing.FontStyle.Bold), AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
            Controls.Add(label);
            // While the hook is active it swallows Ctrl+Shift+F12 before this form sees it. This
            // handler therefore matters only after Release, and only when the form has focus.
            KeyDown += (s, e) => { if (e.Control && e.Shift && e.KeyCode == Keys.F12) TechnicianExit(); };
            // Start runs once the window handle exists, which BeginInvoke in the hook and the
            // Handle comparison in Watch both need.
            Load += (s, e) => Start();
            // Refuses every close request, including Alt+F4 and system close, until Finish sets
            // closing.
            FormClosing += (s, e) => { if (!closing) e.Cancel = true; };
        }

        // ---- startup --------------------------------------------------

        void Start()
        {
            // Low-level keyboard hook: blocks the keys that leave an app —
            // the Windows key, Alt+Tab, Task Manager, Ctrl+Alt+Del can't be hooked.
            proc = HookCallback;
            // A low-level hook with thread id 0 is global, and its callback runs on this UI
            // thread's message loop. If installation fails, hook stays zero and no keys are
            // blocked.
            using (var cur = Process.GetCurrentProcess())
            using (var mod = cur.MainModule)
                hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandle(mod.ModuleName), 0);

            // The taskbar is hidden and Edge started before the timer runs. The 8-second relaunch
            // grace in Watch counts from the form's creation, through the started field.
            HideTaskbar();
            LaunchEdge();
            watch.Interval = 400;
            watch.Tick += Watch;
            watch.Start();
        }

        void LaunchEdge()
        {
            // Fresh profile every launch: nothing from the tech's own Edge leaks in.
            try { if (System.IO.Directory.Exists(profile)) System.IO.Directory.Delete(profile, true); } catch { }
            // Quotes in the URL become %22 so they cannot end the quoted argument early. The
            // profile path contains "CbtKioskProfile", the text OurEdge searches command lines
            // for.
            var args = "--kiosk \"" + cfg.StartUrl().Replace("\"", "%22") +
                       "\" --edge-kiosk-type=fullscreen --no-first-run --autoplay-policy=no-user-gesture-required" +
                       " --no-default-browser-check --disable-features=Translate,msEdgeSidebar --disable-pinch" +
                       " --overscroll-history-navigation=0 --user-data-dir=\"" + profile + "\"";
            var psi = new ProcessStartInfo(cfg.EdgePath(), args) { UseShellExecute = false };
            // If the start fails, edge keeps its earlier value and Watch retries once 8 seconds
            // pass with no profile process.
            try { edge = Process.Start(psi); }
            catch (Exception ex) { MessageBox.Show("Microsoft Edge could not start: " + ex.Message); }
        }

        // ---- the Edge processes that belong to THIS profile ------------

        DateTime oursAt = DateTime.MinValue;
        /// <summary>
        /// A cached set of PIDs. Setting oursAt to DateTime.MinValue forces the next OurEdge call
        /// to query again.
        /// </summary>
        HashSet<int> ours = new HashSet<int>();

        /// <summary>
        /// WMI is used because it exposes each process's command line, which Process does not. With
        /// Watch ticking every 400 ms, about one tick in five runs the query.
        /// </summary>
        HashSet<int> OurEdge()
        {
            // Re-read at most every two seconds.
            if ((DateTime.Now - oursAt).TotalSeconds < 2) return ours;
            oursAt = DateTime.Now;
            var set = new HashSet<int>();
            try
            {
                using (var sel = new System.Management.ManagementObjectSearcher(
                        "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe'"))
                foreach (System.Management.ManagementObject p in sel.Get())
                {
                    // CommandLine can come back null for a process whose details can't be read.
                    // Treating it as empty leaves that process out.
                    var cmd = (p["CommandLine"] as string) ?? "";
                    if (cmd.IndexOf("CbtKioskProfile", StringComparison.OrdinalIgnoreCase) >= 0)
                        set.Add(Convert.ToInt32(p["ProcessId"]));
                }
            }
            catch { /* WMI unavailable — an empty set is used */ }
            // The cache is replaced whole, so a failed query leaves an empty set in place for the
            // next two seconds.
            ours = set;
            return ours;
        }

        // ---- keeping Edge in front -------------------------------------

        void Watch(object s, EventArgs e)
        {
            // The exam page (or a right-click menu) can spawn more than one
            // window — search ALL of OUR Edge's windows for the marker title.
            string title = "";
            // Without a marker title, title and win end as the last titled Edge window seen; with
            // one, they are the first window carrying it.
            IntPtr win = IntPtr.Zero;
            var mine = OurEdge();
            // mine can be up to two seconds old, so a newly spawned Edge process is skipped until
            // the cache refreshes.
            foreach (var p in Process.GetProcessesByName("msedge"))
            {
                if (!mine.Contains(p.Id)) continue;     // the tech's own Edge is NOT ours
                try
                {
                    // Edge processes without a visible titled window are skipped. Reading these
                    // properties can throw if the process has just exited.
                    if (p.MainWindowHandle == IntPtr.Zero || p.MainWindowTitle.Length == 0) continue;
                    title = p.MainWindowTitle; win = p.MainWindowHandle;
                    if (title.Contains("TORNELOR:")) break;
                }
                catch { /* process closing */ }
            }

            // EXIT is checked before the released test, so the exam page can still close the kiosk
            // after a release.
            if (title.Contains("TORNELOR:EXIT")) { Finish(); return; }
            if (title.Contains("TORNELOR:RELEASE") && !released) { Release(); return; }
            if (released) return;

            // Edge is relaunched only when more than 8 seconds have passed since the last start
            // and no profile process remains. Example: with started at 0 and Edge closed at 20 s,
            // the next tick that sees an empty set relaunches it, resets started and forces a
            // fresh process list.
            if (win == IntPtr.Zero)
            {
                if ((DateTime.Now - started).TotalSeconds > 8 && mine.Count == 0)
                { started = DateTime.Now; LaunchEdge(); oursAt = DateTime.MinValue; }
                return;
            }

            var fg = Native.GetForegroundWindow();
            if (fg != win && fg != Handle)
            {
                // Finds which process owns the foreground window. If its name can't be read, name
                // stays empty and the window only loses focus.
                uint pid; Native.GetWindowThreadProcessId(fg, out pid);
                string name = ""; try { name = Process.GetProcessById((int)pid).ProcessName.ToLowerInvariant(); } catch { }
                // Any window owned by the profile's Edge, such as a second exam window, is left in
                // front.
                if (!mine.Contains((int)pid))  // never fight over an Edge window
                {
                    // Only these four process names are killed; every other program just has focus
                    // taken back.
                    if (name == "taskmgr" || name == "cmd" || name == "powershell" || name == "regedit")
                        try { Process.GetProcessById((int)pid).Kill(); } catch { }
                    Native.ShowWindow(win, Native.SW_SHOWMAXIMIZED);
                    Native.SetForegroundWindow(win);
                }
            }
            // Re-hides the taskbar on every tick in case the shell has shown it again.
            HideTaskbar();
        }

        /// <summary>
        /// Reset by each relaunch in Watch.
        /// </summary>
        DateTime started = DateTime.Now;

        /// <summary>
        /// The timer keeps running after a release, so an EXIT title still ends the kiosk and the
        /// form still refuses other close requests.
        /// </summary>
        void Release()
        {
            released = true;
            Unhook();
            HideTaskbar(show: true);
        }

        void Finish()
        {
            // Set first so the Close call below is not cancelled by the FormClosing guard.
            closing = true;
            watch.Stop();
            Unhook();
            HideTaskbar(show: true);
            // Forces a fresh process query, so the kill list is not up to two seconds old.
            oursAt = DateTime.MinValue;
            foreach (var id in OurEdge())
                try { Process.GetProcessById(id).Kill(); } catch { }
            try { if (edge != null && !edge.HasExited) edge.Kill(); } catch { }
            Close();
            Application.Exit();
        }

        void TechnicianExit()
        {
            // The timer is stopped so Watch does not pull Edge over the PIN prompt while it is
            // open.
            watch.Stop();
            var pin = Prompt.Ask("Technician PIN", "Type the technician PIN to unlock this computer:");
            // With no stored PIN hash nothing matches, since Hash never returns an empty string.
            // Cancel restarts the timer silently, while an OK with wrong or empty text shows the
            // error first.
            if (pin != null && Config.Hash(pin) == cfg.PinHash) Finish();
            else { if (pin != null) MessageBox.Show("Wrong PIN.", "TorneLor CBT"); watch.Start(); }
        }

        // ---- keyboard hook ---------------------------------------------

        void Unhook()
        {
            // Safe to call repeatedly: Release and Finish can both call it, and the second call
            // does nothing.
            if (hook != IntPtr.Zero) { Native.UnhookWindowsHookEx(hook); hook = IntPtr.Zero; }
        }

        static void HideTaskbar(bool show = false)
        {
            // Covers the main taskbar and one secondary-monitor taskbar, since FindWindow returns
            // a single window per class.
            foreach (var cls in new[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
            {
                var t = Native.FindWindow(cls, null);
                if (t != IntPtr.Zero) Native.ShowWindow(t, show ? Native.SW_SHOW : Native.SW_HIDE);
            }
        }

        IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // A negative nCode must be passed on untouched. After Release every key passes
            // through.
            if (nCode >= 0 && !released)
            {
                var kb = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
                var key = (Keys)kb.vkCode;
                // Bit 0x20 of the hook flags means Alt was down for this key. Ctrl and Shift are
                // not reported there, so they are read from the keyboard itself: this thread's key
                // state is not updated for keys typed into Edge.
                bool alt = (kb.flags & 0x20) != 0;           // Alt held
                bool ctrl = (Native.GetAsyncKeyState((int)Keys.ControlKey) & 0x8000) != 0;
                bool shift = (Native.GetAsyncKeyState((int)Keys.ShiftKey) & 0x8000) != 0;

                // Ctrl+Shift+F12 anywhere: technician exit
                if (ctrl && shift && key == Keys.F12)
                {
                    // Both the press and the release are swallowed, but only the press acts.
                    // BeginInvoke posts the prompt so the callback returns at once instead of
                    // waiting inside a modal dialog.
                    if ((int)wParam == Native.WM_KEYDOWN) BeginInvoke((Action)TechnicianExit);
                    return (IntPtr)1;
                }

                // Returning 1 drops the key for every program. Both key-down and key-up of a
                // listed key are dropped, since wParam is not checked. Example: Alt+Tab arrives as
                // Tab with the Alt flag set and is blocked. F12 on its own is blocked here, so the
                // technician combination has to be tested first.
                bool block =
                    key == Keys.LWin || key == Keys.RWin || key == Keys.Apps ||            // Start / menus
                    (alt && (key == Keys.Tab || key == Keys.Escape || key == Keys.F4 || key == Keys.Space ||
                             key == Keys.Left || key == Keys.Right || key == Keys.Home)) ||  // Alt+Tab, Alt+F4, back/forward/home
                    (ctrl && key == Keys.Escape) ||                                          // Start / Task Manager
                    (ctrl && shift && key == Keys.Escape) ||                                 // Task Manager
                    key == Keys.F11 ||                                                       // fullscreen toggle
                    key == Keys.F12 ||                                                       // devtools
                    key == Keys.Snapshot ||                                                  // print screen
                    key == Keys.BrowserBack || key == Keys.BrowserHome || key == Keys.BrowserSearch ||
                    (ctrl && (key == Keys.W || key == Keys.N || key == Keys.T || key == Keys.Tab ||
                              key == Keys.P || key == Keys.S || key == Keys.O || key == Keys.H ||
                              key == Keys.J || key == Keys.U || key == Keys.L || key == Keys.R ||
                              key == Keys.F4)) ||                                            // page-level shortcuts
                    (ctrl && shift && (key == Keys.I || key == Keys.J || key == Keys.C || key == Keys.N || key == Keys.B)) ||
                    (ctrl && shift && key == Keys.Delete)                                    // clear history
                    ;
                if (block) return (IntPtr)1;
            }
            // Every key not blocked goes on to the next hook and the target window.
            return Native.CallNextHookEx(hook, nCode, wParam, lParam);
        }
    }

    // ---------------------------------------------------------------------

    static class Prompt
    {
        public static string Ask(string title, string text)
        {
            // A new modal, topmost dialog is built on each call, so it opens above the other
            // windows.
            var f = new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new System.Drawing.Size(360, 150), TopMost = true, MaximizeBox = false, MinimizeBox = false,
                Font = new System.Drawing.Font("Segoe UI", 10F)
            };
            var lbl = new Label { Text = text, Location = new System.Drawing.Point(16, 14), AutoSize = true };
            // Typed characters are masked on screen; the caller receives the plain text.
            var box = new TextBox { Location = new System.Drawing.Point(16, 44), Width = 328, UseSystemPasswordChar = true };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(188, 96), Size = new System.Drawing.Size(76, 32) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(268, 96), Size = new System.Drawing.Size(76, 32) };
            f.Controls.AddRange(new Control[] { lbl, box, ok, cancel });
            f.AcceptButton = ok; f.CancelButton = cancel;
            // Cancel returns null and OK returns the text, even when it is empty. Callers show
            // "Wrong PIN" only for a non-null answer. The dialog is disposed once it is read.
            using (f) return f.ShowDialog() == DialogResult.OK ? box.Text : null;
        }
    }

    // ---------------------------------------------------------------------

    static class Native
    {
        /// <summary>
        /// The documented Win32 id for a global low-level keyboard hook.
        /// </summary>
        public const int WH_KEYBOARD_LL = 13;
        public const int WM_KEYDOWN = 0x100;
        /// <summary>
        /// ShowWindow commands: hide, show, and show maximized.
        /// </summary>
        public const int SW_HIDE = 0, SW_SHOW = 5, SW_SHOWMAXIMIZED = 3;

        /// <summary>
        /// Mirrors the Win32 KBDLLHOOKSTRUCT field for field, so the order and sizes must not
        /// change. The unsigned 32-bit fields are read as int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            public int vkCode, scanCode, flags, time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// This signature must match the native hook procedure, or marshalling the callback fails.
        /// </summary>
        public delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll")] public static extern IntPtr GetModuleHandle(string lpModuleName);
        /// <summary>
        /// The high bit (0x8000) of the result is set when the key is down at the moment of the
        /// call.
        /// </summary>
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        /// <summary>
        /// Unicode marshalling passes the class names as wide strings to FindWindowW.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string name);
    }
}
