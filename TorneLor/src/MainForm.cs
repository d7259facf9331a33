/*
 * Builds the main window, which keeps a list of schools and opens pages of the selected school's
 * site. The list is loaded once from Store and shared by the owner-drawn list box, the add and
 * remove actions and the launch tiles. Each change is saved through Store, then shown again by
 * Refill. Tiles and a double-click pass a path such as "/portal" to Store.Open, or open the add
 * dialog when nothing is selected. After the window appears, a background check may add an update
 * link to the header.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace TorneLor
{
    /// <summary>
    /// One saved school: a display name and the address as typed, which Store.Base later turns into
    /// a full URL.
    /// </summary>
    class School
    {
        public string Name;
        public string Url;
        /// <summary>
        /// The list box holds School objects, so this supplies their default text; the visible rows
        /// are painted by DrawSchool.
        /// </summary>
        public override string ToString() { return Name; }
    }

    internal class MainForm : Form
    {
        /// <summary>
        /// List box indexes match indexes here only because Refill adds items in this order, and
        /// DrawSchool relies on that.
        /// </summary>
        private List<School> schools = Store.Load();
        private ListBox list = new ListBox();
        private Label empty = new Label();

        /// <summary>
        /// CheckForUpdate shows its link only for a version strictly greater than this one.
        /// </summary>
        public const string AppVersion = "3.6.1";

        public MainForm()
        {
            Text = "TorneLor V3.6";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(820, 540);
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(248, 250, 252);
            MinimumSize = new Size(760, 480);
            // If the icon cannot be read from the executable, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // gradient header
            Panel header = new Panel { Dock = DockStyle.Top, Height = 110 };
            // With angle 0 the gradient runs left to right across the header.
            header.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(header.ClientRectangle, Color.FromArgb(79, 70, 229), Color.FromArgb(192, 38, 211), 0f))
                    e.Graphics.FillRectangle(b, header.ClientRectangle);
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                using (Font big = new Font("Segoe UI", 24F, FontStyle.Bold))
                    e.Graphics.DrawString("TorneLor", big, Brushes.White, 24, 16);
                using (Font small = new Font("Segoe UI", 10F))
                    e.Graphics.DrawString("Everything your school runs on — in one colourful place.", small, Brushes.White, 28, 64);
            };
            // Repaints the whole header on resize, so the gradient is redrawn for the new width.
            header.Resize += delegate { header.Invalidate(); };

            // left: schools
            Panel left = new Panel { Dock = DockStyle.Left, Width = 300, Padding = new Padding(16) };
            Label title = new Label { Text = "My schools", Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            list.Dock = DockStyle.Fill; list.BorderStyle = BorderStyle.None; list.ItemHeight = 34;
            // Each row is drawn by DrawSchool at the 34-pixel height set above.
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.DrawItem += DrawSchool;
            list.DoubleClick += delegate { OpenPath("/portal"); };
            FlowLayoutPanel listActions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 8, 0, 0) };
            listActions.Controls.Add(Btn("+ Add school", Color.FromArgb(79, 70, 229), delegate { AddSchool(); }));
            listActions.Controls.Add(Btn("Remove", Color.FromArgb(100, 116, 139), delegate { RemoveSchool(); }));
            // Docking is laid out from the last control added, so the action bar takes the bottom,
            // the title the top, and the list fills what is left.
            left.Controls.Add(list);
            left.Controls.Add(title);
            left.Controls.Add(listActions);

            // right: launch tiles
            FlowLayoutPanel right = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            Label prompt = new Label { Text = "Open for the selected school", AutoSize = true, Font = new Font("Segoe UI", 11F, FontStyle.Bold) };
            right.Controls.Add(prompt);
            right.Controls.Add(Tile("🏠  Staff portal", "Dashboard, students, results, fees, payroll, mail…", Color.FromArgb(14, 165, 233), "/portal"));
            right.Controls.Add(Tile("🎓  Student dashboard", "Students and parents: results, CBT, fees", Color.FromArgb(16, 185, 129), "/student"));
            right.Controls.Add(Tile("📄  Result checker", "Admission No, term, class, session and PIN", Color.FromArgb(245, 158, 11), "/results"));
            right.Controls.Add(Tile("🌐  School website", "The school's public website", Color.FromArgb(139, 92, 246), "/"));
            right.Controls.Add(KioskTile());
            empty.Text = "Add your school's address to begin (for example myschool.campushub.example).";
            empty.AutoSize = true; empty.ForeColor = Color.DimGray; empty.Padding = new Padding(0, 10, 0, 0);
            right.Controls.Add(empty);

            // For the same reason, the header is added last to take the top, the left panel takes
            // the side, and the tiles fill the rest.
            Controls.Add(right);
            Controls.Add(left);
            Controls.Add(header);
            Refill();
            // The update check starts once the window is shown.
            Shown += delegate { CheckForUpdate(header); };
        }

        /// <summary>
        /// Reads the version file's address from update-url.txt in the roaming TorneLor folder when
        /// that file exists, otherwise uses the fixed one. The file is read as "version|page": for
        /// example, "3.7.0|page" shows a link because 3.7.0 &gt; 3.6.1. A bare "3.7.0" links to the
        /// default page. Any download, parse or address error ends the check silently.
        /// </summary>
        private void CheckForUpdate(Panel header)
        {
            string url = "https://www.campushub.example/downloads/latest.txt";
            try
            {
                string cfg = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorneLor\\update-url.txt");
                if (System.IO.File.Exists(cfg)) url = System.IO.File.ReadAllText(cfg).Trim();
            }
            catch { }
            WebClient wc = new WebClient();
            wc.DownloadStringCompleted += delegate(object s, DownloadStringCompletedEventArgs e)
            {
                if (e.Error != null || e.Cancelled) return;
                // Splits into at most two parts, so later '|' characters stay in the page; an
                // empty result leaves one empty part, which fails the parse.
                string[] parts = (e.Result ?? "").Trim().Split(new char[] { '|' }, 2);
                Version latest;
                if (!Version.TryParse(parts[0].Trim(), out latest) || latest <= new Version(AppVersion)) return;
                string page = parts.Length > 1 ? parts[1].Trim() : "https://www.campushub.example/#downloads";
                LinkLabel link = new LinkLabel
                {
                    Text = "Update available: TorneLor " + latest + " - click to download",
                    AutoSize = true,
                    LinkColor = Color.Yellow,
                    ActiveLinkColor = Color.White,
                    BackColor = Color.Transparent,
                    Font = new Font("Segoe UI", 10F, FontStyle.Bold),
                    Location = new Point(28, 84)
                };
                link.LinkClicked += delegate
                {
                    try { Process.Start(page); } catch { }
                };
                // Placed on the header at y 84, below the tagline drawn at y 64.
                header.Controls.Add(link);
            };
            try
            {
                // Adds TLS 1.2 to the process-wide protocols without removing others, so HTTPS
                // addresses can be fetched.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                // A malformed address makes the Uri constructor throw, and the catch ends the
                // check.
                wc.DownloadStringAsync(new Uri(url));
            }
            catch { }
        }

        private Button Btn(string text, Color c, EventHandler h)
        {
            Button b = new Button { Text = text, AutoSize = true, BackColor = c, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Padding = new Padding(8, 2, 8, 2), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0; b.Click += h; return b;
        }

        private Control Tile(string title, string sub, Color c, string path)
        {
            return Tile(title, sub, c, delegate { OpenPath(path); });
        }

        /// <summary>
        /// The handler goes on the panel and both labels, because a click on a child label does not
        /// reach the panel.
        /// </summary>
        private Control Tile(string title, string sub, Color c, EventHandler go)
        {
            Panel p = new Panel { Width = 440, Height = 70, Margin = new Padding(0, 10, 0, 0), BackColor = c, Cursor = Cursors.Hand };
            Label t = new Label { Text = title, ForeColor = Color.White, Font = new Font("Segoe UI", 13F, FontStyle.Bold), Location = new Point(16, 10), AutoSize = true, Cursor = Cursors.Hand };
            Label s = new Label { Text = sub, ForeColor = Color.White, Location = new Point(18, 40), AutoSize = true, Cursor = Cursors.Hand };
            p.Click += go; t.Click += go; s.Click += go;
            p.Controls.Add(t); p.Controls.Add(s); return p;
        }

        /// <summary>
        /// Checks that TorneLor-CBT.exe sits beside the executable, then starts it only if the user
        /// answers Yes.
        /// </summary>
        private Control KioskTile()
        {
            return Tile("💻  CBT exam kiosk", "Lock this computer to the CBT until the exam is over", Color.FromArgb(225, 29, 72),
                delegate
                {
                    string exe = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "TorneLor-CBT.exe");
                    if (!System.IO.File.Exists(exe)) { MessageBox.Show("TorneLor-CBT.exe was not found next to TorneLor.exe.", "TorneLor"); return; }
                    if (MessageBox.Show("Start the CBT exam kiosk? This computer will be locked to the exam until it is over.", "TorneLor", MessageBoxButtons.YesNo) == DialogResult.Yes)
                        Process.Start(exe);
                });
        }

        private void DrawSchool(object sender, DrawItemEventArgs e)
        {
            // Index is -1 when there is no item to draw.
            if (e.Index < 0) return;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush bg = new SolidBrush(sel ? Color.FromArgb(224, 231, 255) : Color.White))
                e.Graphics.FillRectangle(bg, e.Bounds);
            // Reads from schools, not list.Items, so it depends on Refill keeping both in the same
            // order.
            School sch = schools[e.Index];
            using (Font bold = new Font("Segoe UI", 10F, FontStyle.Bold))
                e.Graphics.DrawString(sch.Name, bold, Brushes.Black, e.Bounds.X + 8, e.Bounds.Y + 2);
            using (Font small = new Font("Segoe UI", 8F))
                e.Graphics.DrawString(Store.Base(sch.Url), small, Brushes.DimGray, e.Bounds.X + 8, e.Bounds.Y + 18);
        }

        /// <summary>
        /// Selecting index 0 keeps a school ready for the tiles; with no schools nothing is
        /// selected and the hint shows.
        /// </summary>
        private void Refill()
        {
            list.Items.Clear();
            foreach (School s in schools) list.Items.Add(s);
            if (schools.Count > 0) list.SelectedIndex = 0;
            empty.Visible = schools.Count == 0;
        }

        private void OpenPath(string path)
        {
            School s = list.SelectedItem as School;
            if (s == null) { AddSchool(); return; }
            Store.Open(s, path);
        }

        /// <summary>
        /// Cancel, or an address under four characters after trimming, adds nothing. A blank name
        /// falls back to the address, so a school saved with only "school.example" gets that as
        /// both name and URL.
        /// </summary>
        private void AddSchool()
        {
            Form f = new Form { Text = "Add a school", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(440, 200), MaximizeBox = false, MinimizeBox = false, Font = Font };
            Label nameLabel = new Label { Text = "School name", Location = new Point(16, 14), AutoSize = true };
            TextBox name = new TextBox { Location = new Point(16, 38), Width = 408 };
            Label addressLabel = new Label { Text = "Address (e.g. myschool.campushub.example)", Location = new Point(16, 76), AutoSize = true };
            TextBox address = new TextBox { Location = new Point(16, 100), Width = 408 };
            Button ok = new Button { Text = "Add", DialogResult = DialogResult.OK, Location = new Point(268, 146), Size = new Size(76, 34) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(348, 146), Size = new Size(76, 34) };
            f.Controls.AddRange(new Control[] { nameLabel, name, addressLabel, address, ok, cancel });
            f.AcceptButton = ok; f.CancelButton = cancel;
            // The dialog is disposed when this ends, after its text boxes are read.
            using (f)
            {
                if (f.ShowDialog(this) != DialogResult.OK || address.Text.Trim().Length < 4) return;
                schools.Add(new School { Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : address.Text.Trim(), Url = address.Text.Trim() });
            }
            // Saves before refilling, then selects the new school, which is last.
            Store.Save(schools);
            Refill(); list.SelectedIndex = schools.Count - 1;
        }

        private void RemoveSchool()
        {
            School s = list.SelectedItem as School;
            if (s == null) return;
            if (MessageBox.Show("Remove " + s.Name + " from this list?", "TorneLor", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            // School does not override Equals, so Remove takes out exactly the selected object.
            schools.Remove(s);
            Store.Save(schools);
            Refill();
        }
    }
}
