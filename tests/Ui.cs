using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one display, one Edge stand-in log and the per-user folders.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorneLor.Tests
{
    /// <summary>
    /// Plays the person at the screen: runs the programs' windows on one UI thread, as a program
    /// has, and answers the windows they open, one step at a time, on this machine's stand-ins.
    /// </summary>
    static class Ui
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "tornelor-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string EdgeLog = Path.Combine(Home, "msedge.log");
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Ui).Assembly.Location), "../../../../stubs"));

        static Ui()
        {
            // ApplicationData and LocalApplicationData follow these under Mono.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("MSEDGE_STUB_LOG", EdgeLog);
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(Home);
            Thread ui = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        // Mono's Windows Forms posts async completions to the first UI thread, so there is one.
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        public static string ConfigDir { get { return Path.Combine(Home, "config", "TorneLor"); } }

        /// <summary>What the Edge stand-in was asked, once it has started.</summary>
        public static string EdgeStarts()
        {
            string text = "";
            for (int i = 0; i < 100 && text.Length == 0; i++)
            {
                Thread.Sleep(50);
                if (File.Exists(EdgeLog)) text = File.ReadAllText(EdgeLog);
            }
            return text;
        }

        public static Tuple<string, Action<Form>> On(string title, Action<Form> act)
        {
            return Tuple.Create(title, act);
        }

        /// <summary>
        /// Runs body on the UI thread while the steps answer its windows, each step on the first
        /// visible window whose title or class name is the step's.
        /// </summary>
        public static void Run(Action body, params Tuple<string, Action<Form>>[] steps)
        {
            Exception error = null;
            ManualResetEvent ended = new ManualResetEvent(false);
            work.Add(() => { try { body(); } catch (Exception e) { error = e; } ended.Set(); });
            foreach (Tuple<string, Action<Form>> step in steps)
            {
                Form f = null;
                for (int i = 0; i < 300 && f == null && error == null; i++)
                {
                    Thread.Sleep(50);
                    f = Find(step.Item1);
                }
                Assert.Null(error);
                Assert.True(f != null, "no window " + step.Item1);
                bool done = false;
                f.BeginInvoke((Action)(() => { try { step.Item2(f); } catch (Exception e) { error = e; } done = true; }));
                // A step that opens a modal window does not end until a later step closes it.
                for (int i = 0; i < 20 && (f.Visible || !done); i++) Thread.Sleep(50);
            }
            Assert.True(ended.WaitOne(30000), "the window did not close");
            Assert.Null(error);
        }

        static Form Find(string title)
        {
            try
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Visible && (f.Text == title || f.GetType().Name == title)) return f;
            }
            catch (InvalidOperationException) { } // opened or closed meanwhile
            return null;
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && (text == null || c.Text == text)) return (T)c;
                T inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>A click as the mouse gives it, on a button, tile or label.</summary>
        public static void Click(Control root, string text)
        {
            Control c = Find<Control>(root, text);
            Assert.True(c != null, "no control " + text);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        public static void Press(Control c, Keys keys)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new KeyEventArgs(keys) });
        }

        /// <summary>Types into the window's text boxes in order, then presses its accept button.</summary>
        public static void Fill(Form f, params string[] texts)
        {
            List<TextBox> boxes = new List<TextBox>();
            foreach (Control c in f.Controls) if (c is TextBox) boxes.Add((TextBox)c);
            for (int i = 0; i < texts.Length; i++) boxes[i].Text = texts[i];
            f.AcceptButton.PerformClick();
        }

        /// <summary>The text of a message box; Mono's MessageBoxForm keeps it in this field.</summary>
        public static string Said(Form box)
        {
            return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }
    }
}
