/*
 * Exercises the launcher: Store saving and loading the school list, MainForm's add, remove and
 * tile buttons, the browser start line, and the update check. Every test begins with the config
 * folder and the log deleted. Launcher shows a MainForm on Ui's UI thread, runs the body against
 * it and disposes it when the body returns, while the steps answer any dialogs the body opens.
 * Results are read back from schools.txt, from the start line through Ui.EdgeStarts, or from
 * message box text through Ui.Said.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TorneLor.Tests
{
    /// <summary>TorneLor.exe: the school list, the pages, the kiosk tile and the update check.</summary>
    public class LauncherTests
    {
        public LauncherTests()
        {
            // Deleting the whole folder also removes any schools.txt or update-url.txt left by an
            // earlier test.
            if (Directory.Exists(Ui.ConfigDir)) Directory.Delete(Ui.ConfigDir, true);
            File.Delete(Ui.EdgeLog);
        }

        static List<School> Schools(params string[] nameAndUrl)
        {
            List<School> list = new List<School>();
            // Arguments come in name/address pairs, so their count must be even.
            for (int i = 0; i < nameAndUrl.Length; i += 2) list.Add(new School { Name = nameAndUrl[i], Url = nameAndUrl[i + 1] });
            return list;
        }

        // The launcher's window, shown as the program shows it, for the body to act on.
        static void Launcher(Action<MainForm> body, params Tuple<string, Action<Form>>[] steps)
        {
            Ui.Run(() =>
            {
                // Disposing the form when the body returns ends the UI-thread work that Ui.Run
                // waits for.
                using (MainForm form = new MainForm())
                {
                    // Show rather than ShowDialog, so the body runs once the window is up, and the
                    // steps close the modal dialogs it opens.
                    form.Show();
                    body(form);
                }
            }, steps);
        }

        [Fact]
        public void SchoolListSurvivesRestart()
        {
            Store.Save(Schools("Green | Hill", "greenhill.example", "Oak", "oak.example"));
            // These appended lines have no separator, a blank address, and three fields; Load
            // drops all of them.
            File.AppendAllLines(Path.Combine(Ui.ConfigDir, "schools.txt"), new string[] { "no address", "Blank| ", "a|b|c" });

            List<School> back = Store.Load();

            // Only the two saved schools come back, and the '|' inside the first name was saved as
            // a space.
            Assert.Equal(2, back.Count);
            Assert.Equal("Green   Hill", back[0].Name);
            Assert.Equal("greenhill.example", back[0].Url);
            Assert.Equal("Oak", back[1].Name);

            // A file another program holds is not read as an empty list, which a save would keep.
            using (new FileStream(Path.Combine(Ui.ConfigDir, "schools.txt"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.Throws<IOException>(() => Store.Load());
        }

        [Fact]
        public void AddSchoolSavesAndSelectsIt()
        {
            School selected = null;
            Launcher(form =>
            {
                // Each click opens one "Add a school" dialog, and the steps below answer them in
                // order.
                Ui.Click(form, "+ Add school");
                Ui.Click(form, "+ Add school");
                selected = Ui.Find<ListBox>(form, null).SelectedItem as School;
            },
                // A blank name falls back to the address; a 3-character address is dropped.
                Ui.On("Add a school", f => Ui.Fill(f, " ", " greenhill.example/ ")),
                Ui.On("Add a school", f => Ui.Fill(f, "Tiny", "abc")));

            // The blank name took the trimmed address, trailing slash kept, and "abc" left no
            // line.
            Assert.Equal(new string[] { "greenhill.example/|greenhill.example/" }, File.ReadAllLines(Path.Combine(Ui.ConfigDir, "schools.txt")));
            Assert.Equal("greenhill.example/", selected.Name);
        }

        [Fact]
        public void RemoveSchoolAsksThenRewritesTheFile()
        {
            Store.Save(Schools("Green Hill", "greenhill.example", "Oak", "oak.example"));
            string asked = null;
            Launcher(form =>
            {
                // Index 1 is Oak, which the confirmation asks about and the rewrite leaves out.
                Ui.Find<ListBox>(form, null).SelectedIndex = 1;
                Ui.Click(form, "Remove");
            },
                Ui.On("TorneLor", f => { asked = Ui.Said(f); Ui.Click(f, "Yes"); }));

            Assert.Equal("Remove Oak from this list?", asked);
            Assert.Equal(new string[] { "Green Hill|greenhill.example" }, File.ReadAllLines(Path.Combine(Ui.ConfigDir, "schools.txt")));
        }

        [Fact]
        public void TileOpensThePageInEdgeWithTheSchoolsProfile()
        {
            // The address has padding and a doubled trailing slash.
            Store.Save(Schools("Green Hill", " greenhill.example// "));
            Launcher(form => Ui.Click(form, "📄  Result checker"));

            string start = Ui.EdgeStarts();
            Assert.StartsWith("--app=https://greenhill.example/results --user-data-dir=" + Path.Combine(Ui.Home, "data") + "/TorneLor\\App\\httpsgreenhillexample ", start);
            Assert.Contains("--window-size=1400,900", start);
            // A typed scheme stays; local addresses get http, others https.
            Assert.Equal("HTTP://a.example", Store.Base("HTTP://a.example/"));
            Assert.Equal("http://localhost:8000", Store.Base("localhost:8000"));
        }

        [Fact]
        public void EdgeThatCannotStartIsReported()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            string said = null;
            try
            {
                // With Ui.Stubs taken off PATH, msedge is not found; finally restores PATH even if
                // the run fails.
                Environment.SetEnvironmentVariable("PATH", path.Replace(Ui.Stubs + ":", ""));
                // Store.Open is called directly with the page "/", with no MainForm involved.
                Ui.Run(() => Store.Open(new School { Name = "Oak", Url = "oak.example" }, "/"),
                    Ui.On("TorneLor", f => { said = Ui.Said(f); Ui.Click(f, "OK"); }));
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }

            Assert.StartsWith("Microsoft Edge could not start: ", said);
        }

        [Fact]
        public void KioskTileNeedsTheKioskBesideTheLauncher()
        {
            // Under the test host, TorneLor.exe's own folder is the host's, which has no kiosk.
            string said = null;
            Launcher(form => Ui.Click(form, "💻  CBT exam kiosk"),
                Ui.On("TorneLor", f => { said = Ui.Said(f); Ui.Click(f, "OK"); }));

            Assert.Equal("TorneLor-CBT.exe was not found next to TorneLor.exe.", said);
        }

        [Theory]
        [InlineData("3.10.0|http://127.0.0.1/get", "Update available: TorneLor 3.10.0 - click to download")]
        [InlineData("3.6.1", null)]
        [InlineData("soon", null)]
        public void UpdateLinkShowsOnlyForANewerVersion(string answer, string link)
        {
            using (HttpListener server = new HttpListener())
            {
                // A port in the range 20000 to 39999 for a local listener that answers a single
                // request.
                int port = new Random().Next(20000, 40000);
                server.Prefixes.Add("http://127.0.0.1:" + port + "/");
                server.Start();
                int asked = 0;
                // Only one context is accepted, so asked counts that request, and a second request
                // would go unanswered.
                server.BeginGetContext(r =>
                {
                    HttpListenerContext c = server.EndGetContext(r);
                    byte[] body = Encoding.UTF8.GetBytes(answer);
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                    asked++;
                }, null);
                Directory.CreateDirectory(Ui.ConfigDir);
                // The launcher takes its update address from this file; the trailing newline shows
                // the address is read trimmed.
                File.WriteAllText(Path.Combine(Ui.ConfigDir, "update-url.txt"), "http://127.0.0.1:" + port + "/latest.txt\n");

                string shown = null;
                Launcher(form =>
                {
                    // The answer is handled on this thread once it arrives.
                    LinkLabel l = null;
                    // Pumps messages for up to 60 rounds of 50 ms, about 3 seconds, and stops as
                    // soon as a LinkLabel appears.
                    for (int i = 0; i < 60 && l == null; i++) { Application.DoEvents(); Thread.Sleep(50); l = Ui.Find<LinkLabel>(form, null); }
                    if (l != null) shown = l.Text;
                });

                Assert.Equal(1, asked);
                // "3.10.0" shows the link while "3.6.1" does not, so the versions are compared by
                // number, where 10 is above 6; "soon" cannot be read as a version and shows none.
                Assert.Equal(link, shown);
            }
        }
    }
}
