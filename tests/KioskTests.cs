/*
 * Drives the kiosk program's Settings form, PIN dialog, lock form and keyboard hook through
 * Ui.Run, which answers each window in turn on one UI thread, and checks what ends up in the
 * machine-wide ini and in the start line Ui.EdgeStarts reads. The constructor keeps any ini
 * already on the machine, then removes it and the log so every test begins as a first run; Dispose
 * deletes what the test wrote and puts the kept lines back. Stored writes a Config before a test,
 * and the Exit step followed by Pin unlocks KioskForm.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace TorneLor.Tests
{
    /// <summary>TorneLor-CBT.exe: Settings, the PIN, the lock and its key block.</summary>
    public class KioskTests : IDisposable
    {
        // CommonApplicationData is /usr/share under Mono; a kiosk set up on this machine is put back.
        static readonly string Ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorneLor", "cbt-kiosk.ini");
        /// <summary>
        /// Lines of an ini that existed before the test, or null when there was none, so Dispose
        /// recreates the file only if it was there.
        /// </summary>
        readonly string[] kept;

        public KioskTests()
        {
            // Read before the delete below; File.Delete does not throw for a missing file, so both
            // deletes are unconditional.
            kept = File.Exists(Ini) ? File.ReadAllLines(Ini) : null;
            File.Delete(Ini);
            // Without this, EdgeStarts could return a start line left by an earlier test.
            File.Delete(Ui.EdgeLog);
        }

        public void Dispose()
        {
            // Deleting first removes a test-written ini even when nothing is restored.
            File.Delete(Ini);
            if (kept != null) File.WriteAllLines(Ini, kept);
        }

        static void Main(params string[] args)
        {
            // Runs the kiosk program's own entry point with these arguments, so Main() is a plain
            // start and Main("--settings") asks for Settings; params turns an empty call into an
            // empty array.
            typeof(Config).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        static Config Stored(string url, string pin)
        {
            // Only the PIN's hash is put in the Config, and Save writes the ini that Config.Load
            // and the program read back.
            Config c = new Config { Url = url, PinHash = Config.Hash(pin) };
            c.Save();
            return c;
        }

        // The technician's exit: Ctrl+Shift+F12 on the cover form, then the PIN.
        static readonly Tuple<string, Action<Form>> Exit = Ui.On("KioskForm", f => Ui.Press(f, Keys.Control | Keys.Shift | Keys.F12));

        static Tuple<string, Action<Form>> Pin(string pin)
        {
            return Ui.On("Technician PIN", f => Ui.Fill(f, pin));
        }

        [Fact]
        public void FirstRunSettingsCheckAndSave()
        {
            // Cancel on first run exits before anything is locked.
            Ui.Run(() => Main(), Ui.On("TorneLor CBT — Settings", f => Ui.Click(f, "Cancel")));
            Assert.False(File.Exists(Ini));
            Assert.False(File.Exists(Ui.EdgeLog));

            string[] said = new string[3];
            DialogResult result = DialogResult.None;
            // Each Fill presses the accept button: the first three entries are refused with a
            // message box and the form stays open, and the fourth is accepted, so ShowDialog
            // returns OK.
            Ui.Run(() => result = new SettingsForm(new Config()).ShowDialog(),
                Ui.On("TorneLor CBT — Settings", f => Ui.Fill(f, "abc", "123456", "123456")),
                Ui.On("MessageBoxForm", f => { said[0] = Ui.Said(f); f.Close(); }),
                Ui.On("TorneLor CBT — Settings", f => Ui.Fill(f, "myschool.example", "12345", "12345")),
                Ui.On("MessageBoxForm", f => { said[1] = Ui.Said(f); f.Close(); }),
                Ui.On("TorneLor CBT — Settings", f => Ui.Fill(f, "myschool.example", "123456", "123457")),
                Ui.On("MessageBoxForm", f => { said[2] = Ui.Said(f); f.Close(); }),
                Ui.On("TorneLor CBT — Settings", f => Ui.Fill(f, " myschool.example ", "123456", "123456")));

            Assert.Equal(new string[] { "Type the school's address.", "The technician PIN needs at least 6 characters.", "The two PINs are different." }, said);
            Assert.Equal(DialogResult.OK, result);
            Config back = Config.Load();
            // The padded address from the last entry is stored trimmed.
            Assert.Equal("myschool.example", back.Url);
            Assert.EndsWith("=", back.PinHash);
            // Matches the hash of the last PIN typed, so the file holds the hash and not the PIN
            // itself.
            Assert.Equal(Config.Hash("123456"), back.PinHash);
        }

        [Fact]
        public void SettingsAgainNeedTheTechnicianPin()
        {
            // Both the Settings check and the unlock at the end of each run compare against this
            // PIN.
            Stored("myschool.example", "123456");

            // A settings file another program holds is not taken for a first run, which would
            // open Settings without the PIN.
            using (new FileStream(Ini, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Throws<IOException>(() => Config.Load());

            // A wrong PIN skips Settings and locks with what is stored.
            Ui.Run(() => Main("--settings"), Ui.On("TorneLor CBT", f => Ui.Fill(f, "654321")), Exit, Pin("123456"));
            // After the wrong PIN the program locks anyway, so the browser is started with the
            // kiosk address built from the stored Url.
            Assert.Contains("--kiosk https://myschool.example/cbt?app=kiosk ", Ui.EdgeStarts());

            // The right one opens Settings, where blank PIN fields keep the stored PIN.
            Ui.Run(() => Main("--settings"), Ui.On("TorneLor CBT", f => Ui.Fill(f, "123456")),
                Ui.On("TorneLor CBT — Settings", f => Ui.Fill(f, "localhost:8000")), Exit, Pin("123456"));
            // Reading the file shows the new Url was saved while the stored hash stayed as it was.
            Config back = Config.Load();
            Assert.Equal("localhost:8000", back.Url);
            Assert.Equal(Config.Hash("123456"), back.PinHash);
        }

        [Fact]
        public void StartUrlPointsAtTheSchoolsKiosk()
        {
            // Spaces and the trailing slash go, https is added, and then "/cbt?app=kiosk" follows.
            Assert.Equal("https://myschool.example/cbt?app=kiosk", new Config { Url = " myschool.example/ " }.StartUrl());
            // A localhost address and a plain IP address get http instead.
            Assert.Equal("http://localhost:8000/cbt?app=kiosk", new Config { Url = "localhost:8000" }.StartUrl());
            Assert.Equal("http://192.168.1.5/cbt?app=kiosk", new Config { Url = "192.168.1.5" }.StartUrl());
            // An address already ending in /CBT gets only "?app=kiosk", with its scheme and case
            // as typed.
            Assert.Equal("HTTP://myschool.example/CBT?app=kiosk", new Config { Url = "HTTP://myschool.example/CBT" }.StartUrl());
        }

        [Fact]
        public void HookSwallowsKeysThatLeaveTheExam()
        {
            // The form is built but never shown; HookCallback is called by reflection with nCode 0
            // and WM_KEYDOWN, as the system would call it.
            KioskForm kiosk = new KioskForm(new Config());
            Func<Keys, int, IntPtr> hook = (key, flags) =>
            {
                // The KBDLLHOOKSTRUCT goes in unmanaged memory because the callback reads it
                // through its lParam pointer; finally frees it even when Invoke throws.
                IntPtr kb = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.KBDLLHOOKSTRUCT)));
                Marshal.StructureToPtr(new Native.KBDLLHOOKSTRUCT { vkCode = (int)key, flags = flags }, kb, false);
                try { return (IntPtr)typeof(KioskForm).GetMethod("HookCallback", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(kiosk, new object[] { 0, (IntPtr)Native.WM_KEYDOWN, kb }); }
                finally { Marshal.FreeHGlobal(kb); }
            };

            // A return of 1 means the key is swallowed: the Windows key, Tab with flag 0x20 set
            // (Alt held), and F12.
            Assert.Equal((IntPtr)1, hook(Keys.LWin, 0));
            Assert.Equal((IntPtr)1, hook(Keys.Tab, 0x20));
            Assert.Equal((IntPtr)1, hook(Keys.F12, 0));
            // A plain letter, and Tab without Alt, go on to CallNextHookEx (0 from the stand-in).
            Assert.Equal(IntPtr.Zero, hook(Keys.A, 0));
            Assert.Equal(IntPtr.Zero, hook(Keys.Tab, 0));
        }

        [Fact]
        public void LockHoldsUntilTheRightPin()
        {
            // A profile folder holding a file, under the XDG data folder Ui sets; unlocking must
            // delete it along with its contents.
            string profile = Path.Combine(Ui.Home, "data", "TorneLor", "CbtKioskProfile");
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, "left-over"), "");
            bool refused = false;
            string said = null;

            // The first step closes the lock form and records that it is still visible, so the
            // close was refused; the wrong PIN brings up "Wrong PIN.", and only the right PIN ends
            // Application.Run.
            Ui.Run(() => Application.Run(new KioskForm(Stored("myschool.example", "123456"))),
                Ui.On("KioskForm", f => { f.Close(); refused = f.Visible; }),
                Exit, Pin("000000"),
                Ui.On("TorneLor CBT", f => { said = Ui.Said(f); f.Close(); }),
                Exit, Pin("123456"));

            string start = Ui.EdgeStarts();
            Assert.True(refused);
            Assert.Equal("Wrong PIN.", said);
            Assert.StartsWith("--kiosk https://myschool.example/cbt?app=kiosk --edge-kiosk-type=fullscreen ", start);
            // The mixed separators match the command line as built under Mono, where Path.Combine
            // joins with '/'.
            Assert.Contains(" --user-data-dir=" + Path.Combine(Ui.Home, "data") + "/TorneLor\\CbtKioskProfile", start);
            Assert.False(Directory.Exists(profile));
        }
    }
}
