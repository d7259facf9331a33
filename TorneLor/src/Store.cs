using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace TorneLor
{
    internal class Store
    {
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorneLor"); } }
        static string File { get { return Path.Combine(Dir, "schools.txt"); } }

        public static List<School> Load()
        {
            List<School> list = new List<School>();
            try
            {
                if (System.IO.File.Exists(File))
                    foreach (string line in System.IO.File.ReadAllLines(File))
                    {
                        string[] p = line.Split('|');
                        // Lines that do not split into exactly two fields, or have a blank
                        // address, are skipped.
                        if (p.Length == 2 && p[1].Trim().Length > 0) list.Add(new School { Name = p[0].Trim(), Url = p[1].Trim() });
                    }
            }
            // Only a missing file gives an empty list; a file that can't be read is not taken for
            // an empty one, or the next save would overwrite the schools in it.
            catch (FileNotFoundException) { }
            return list;
        }

        public static void Save(List<School> list)
        {
            Directory.CreateDirectory(Dir);
            List<string> lines = new List<string>();
            // A '|' in a name becomes a space and one in the address is percent-encoded, so the
            // line still splits into two fields on load.
            foreach (School s in list) lines.Add(s.Name.Replace("|", " ") + "|" + s.Url.Replace("|", "%7C"));
            System.IO.File.WriteAllLines(File, lines.ToArray());
        }

        public static string Base(string url)
        {
            // Trailing slashes go so that appending a path such as "/portal" gives a single slash.
            string u = url.Trim().TrimEnd('/');
            if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                u = (u.Contains("localhost") ? "http://" : "https://") + u;
            return u;
        }

        public static string Edge()
        {
            string[] paths = new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Microsoft\\Edge\\Application\\msedge.exe",
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Microsoft\\Edge\\Application\\msedge.exe"
            };
            // Checks both install folders; failing that, the bare name is resolved from the search
            // path at start.
            foreach (string p in paths) if (System.IO.File.Exists(p)) return p;
            return "msedge.exe";
        }

        public static void Open(School s, string path)
        {
            // a separate profile per school so each opens on its own
            string profile = "";
            string low = Base(s.Url).ToLowerInvariant();
            foreach (char c in low)
                if (char.IsLetterOrDigit(c)) profile += c;
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorneLor\\App\\" + profile);
            // Quotes in the address are escaped so they cannot end the quoted --app argument.
            string target = (Base(s.Url) + path).Replace("\"", "%22");
            ProcessStartInfo psi = new ProcessStartInfo(Edge(),
                "--app=\"" + target + "\" --user-data-dir=\"" + dir + "\" --no-first-run --no-default-browser-check --window-size=1400,900");
            // Starts the program directly rather than through the shell.
            psi.UseShellExecute = false;
            try { Process.Start(psi); }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show("Microsoft Edge could not start: " + ex.Message, "TorneLor"); }
        }
    }
}
