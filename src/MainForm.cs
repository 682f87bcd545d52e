/*
 * Builds the setup-check window, which shows one row per check, runs the checks off the UI thread
 * and offers joining, rechecking, getting help and installing a missing tool. The constructor
 * creates placeholder rows from a default config; Start then loads the real config, rebinds each
 * row's definition, runs the checks once and fetches server status for the header badge. RunChecks
 * is the single refresh path: the busy and pending flags collapse overlapping requests into one
 * follow-up run, and the overrides dictionary lets an in-progress install keep its own row text
 * through refreshes. Layout and painting are done by hand in pixels scaled by the DPI factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MelnoLor
{
    /// <summary>
    /// One window, used two ways. The checker runs it full size; the launcher
    /// hosts it as a child (Embedded), without the logo, the join button and the update button.
    /// </summary>
    class MainForm : Form
    {
        public static MainForm Instance;
        /// <summary>
        /// DPI scale factor taken from the screen's horizontal DPI against 96, so it is 1.0 at 96
        /// DPI and 1.5 at 144 DPI; every pixel size goes through S and this value.
        /// </summary>
        private readonly float k;
        private List<CheckDef> defs = new List<CheckDef>();
        private Config cfg = new Config();
        private ServerStatus status = new ServerStatus();
        private readonly List<CheckRow> rows = new List<CheckRow>();
        /// <summary>
        /// Results forced by row key that RunChecks shows instead of fresh check output; SetRow
        /// adds entries and the install path removes the "cm" entry when it finishes or fails.
        /// </summary>
        private readonly Dictionary<string, CheckResult> overrides = new Dictionary<string, CheckResult>();

        private readonly Panel header, footer;
        private readonly ScrollPanel list;
        private readonly FlatButton joinBtn, recheckBtn, helpBtn, updateBtn;
        private readonly Image logo;
        private readonly Font fTitle, fSub, fSmall, fRowTitle, fRowText, fBadge, fNum, fFoot, fFootBig, fBtn, fBtnBig;
        /// <summary>
        /// Time of the last RunChecks start; the Activated handler compares against it so focusing
        /// the window reruns checks only after more than 3 seconds.
        /// </summary>
        private DateTime lastRun = DateTime.MinValue;
        /// <summary>
        /// busy is true while a run (or Start's config load) is in flight; firstRunDone keeps the
        /// Activated handler from running checks before Start has.
        /// </summary>
        private bool busy, firstRunDone;
        public readonly bool Embedded;
        public Action<Config> ConfigLoaded;
        public event Action ChecksDone;

        public MainForm(bool embedded = false)
        {
            Instance = this;
            Embedded = embedded;
            // AutoScaleMode is set to None below because all sizes and fonts are scaled by hand
            // with k rather than by the framework.
            using (var gfx = CreateGraphics()) k = gfx.DpiX / 96f;

            Text = "MelnoLor";
            Icon = LoadIcon();
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;

            var fam = Theme.HeavyFamily;
            // Fonts use pixel units multiplied by k, so a 26 px title becomes 39 px at 1.5 scale.
            fTitle = new Font(fam, 26f * k, FontStyle.Italic, GraphicsUnit.Pixel);
            fSub = new Font("Segoe UI", 13f * k, GraphicsUnit.Pixel);
            fSmall = new Font("Segoe UI Semibold", 11f * k, GraphicsUnit.Pixel);
            fRowTitle = new Font("Segoe UI Semibold", 15f * k, GraphicsUnit.Pixel);
            fRowText = new Font("Segoe UI", 12.5f * k, GraphicsUnit.Pixel);
            fBadge = new Font("Segoe UI", 10.5f * k, FontStyle.Bold, GraphicsUnit.Pixel);
            fNum = new Font(fam, 12f * k, FontStyle.Italic, GraphicsUnit.Pixel);
            fFoot = new Font("Segoe UI", 12.5f * k, GraphicsUnit.Pixel);
            fFootBig = new Font("Segoe UI Semibold", 15f * k, GraphicsUnit.Pixel);
            fBtn = new Font("Segoe UI Semibold", 12.5f * k, GraphicsUnit.Pixel);
            fBtnBig = new Font(fam, 16f * k, FontStyle.Italic, GraphicsUnit.Pixel);

            try { logo = Image.FromStream(typeof(MainForm).Assembly.GetManifestResourceStream("logo.png")); } catch { }   // the stream stays open for the image's lifetime

            // DBPanel and ScrollPanel are project panel types; the header, footer and list are
            // docked so the list fills whatever height the header and footer leave.
            header = new DBPanel { Dock = DockStyle.Top, Height = S(112), BackColor = Theme.Bg };
            header.Paint += PaintHeader;
            updateBtn = new FlatButton(fSmall, k) { Text = "New version: download", Primary = true, Visible = false };
            updateBtn.Click += delegate { Sys.Open(cfg.CheckerDownload); };
            header.Controls.Add(updateBtn);
            header.Resize += delegate { LayoutHeader(); };

            footer = new DBPanel { Dock = DockStyle.Bottom, Height = S(104), BackColor = Theme.Bg };
            footer.Paint += PaintFooter;
            joinBtn = new FlatButton(fBtnBig, k) { Text = "JOIN WELSAVEX", Primary = true, Big = true };
            joinBtn.Click += delegate { Join(); };
            recheckBtn = new FlatButton(fBtn, k) { Text = "Check again" };
            recheckBtn.Click += delegate { RunChecks(); };
            helpBtn = new FlatButton(fBtn, k) { Text = "Get help", Ghost = true };
            helpBtn.Click += delegate { Sys.Open(cfg.DiscordInvite); };
            footer.Controls.AddRange(new Control[] { joinBtn, recheckBtn, helpBtn });
            footer.Resize += delegate { LayoutFooter(); };

            list = new ScrollPanel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true,
                Padding = new Padding(S(20), S(4), S(20), S(8)) };
            list.Resize += delegate { LayoutRows(); };

            // The list is added first and the header last so the Fill-docked list gets the space
            // left after the Top and Bottom panels are placed.
            Controls.Add(list);
            Controls.Add(footer);
            Controls.Add(header);

            if (embedded)
            {
                // TopLevel false lets a host add this form as a child control; the shorter header
                // leaves room for the missing logo.
                TopLevel = false;
                FormBorderStyle = FormBorderStyle.None;
                joinBtn.Visible = false;
                header.Height = S(96);
            }

            // These rows are built from the default Config; Start later swaps in definitions from
            // the loaded config, keeping the same rows.
            defs = Checks.All(cfg);
            int i = 1;
            foreach (var d in defs)
            {
                var row = new CheckRow(this, d, i++, k, fRowTitle, fRowText, fBadge, fNum, fBtn);
                rows.Add(row);
                list.Controls.Add(row);
            }

            // Client height that fits every row without scrolling: with k = 1 and 5 rows this is
            // 228 + 5 × 86 = 658 px; it is kept in fullClientH for the screenshot.
            int full = S(228) + rows.Count * S(86);
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            fullClientH = full;
            ClientSize = new Size(Math.Min(S(880), wa.Width - S(40)), full);
            MinimumSize = new Size(S(640), S(480));

            // Refreshes results when the user switches back to the window, for example after
            // fixing something elsewhere, but at most once per 3 seconds.
            Activated += delegate { if (firstRunDone && (DateTime.Now - lastRun).TotalSeconds > 3) RunChecks(); };
        }

        /// <summary>
        /// Client height that shows all rows, set in the constructor and used by SaveShot to grow
        /// the window before capturing it.
        /// </summary>
        private int fullClientH;
        /// <summary>
        /// started makes Start run only once; pending records a RunChecks request that arrived
        /// while busy, so one more run follows.
        /// </summary>
        private bool started, pending;

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Scales a 96-DPI pixel value and rounds: S(112) is 112 at k = 1 and 168 at k = 1.5.
        /// </summary>
        private int S(float px) { return (int)Math.Round(px * k); }

        private static Icon LoadIcon()
        {
            // Returns null if the resource is missing or unreadable, leaving the form's Icon
            // unset.
            try { using (var s = typeof(MainForm).Assembly.GetManifestResourceStream("welsavex.ico")) return new Icon(s); }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Never cover the whole screen, and center the window on the working area.
            if (Embedded) return;
            var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Caps height at 94% of the working area; with a 1040 px tall working area the window
            // is at most 977 px high before centering.
            int maxH = (int)(wa.Height * 0.94);
            if (Height > maxH) Height = maxH;
            if (Width > wa.Width) Width = wa.Width;
            // Math.Max keeps the top edge from going above the working area if the window is still
            // taller than it.
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + Math.Max(0, (wa.Height - Height) / 2));
        }

        /// <summary>
        /// Demo or "-shot" builds only: drop a screenshot next to the exe once it has settled,
        /// at the full height that shows every row.
        /// </summary>
        private async void SaveShot()
        {
            // Start calls this without awaiting, so the delay lets the first results and layout
            // settle before capture.
            await Task.Delay(1500);
            try
            {
                var exe = Path.GetFileNameWithoutExtension(typeof(MainForm).Assembly.Location);
                // Only demo builds or an executable whose name ends in "-shot" produce a
                // screenshot; every other run returns here without changing the window.
                if (Embedded || (!Checks.Demo && !exe.EndsWith("-shot", StringComparison.OrdinalIgnoreCase))) return;

                // Count everything from the client area.
                var savedSize = Size; var savedPos = Location;
                // Height adds the non-client height (title bar and borders) to the full client
                // height so the client area shows every row.
                Height = fullClientH + (Height - ClientSize.Height);
                LayoutHeader(); LayoutFooter(); LayoutRows();
                Refresh();

                using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    // DrawToBitmap renders the whole window including its frame; the client area
                    // is then cropped out at the offset of the client origin from the window's
                    // top-left.
                    var origin = PointToScreen(Point.Empty);
                    var full = new Bitmap(Width, Height);
                    DrawToBitmap(full, new Rectangle(0, 0, Width, Height));
                    using (var gfx = Graphics.FromImage(bmp))
                        gfx.DrawImage(full, new Rectangle(0, 0, bmp.Width, bmp.Height),
                            new Rectangle(origin.X - Left, origin.Y - Top, bmp.Width, bmp.Height),
                            GraphicsUnit.Pixel);
                    full.Dispose();
                    bmp.Save(Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), exe + ".png"), ImageFormat.Png);
                }
                // Restores the size and position the user had, then lays out again for that size.
                Size = savedSize; Location = savedPos;
                LayoutHeader(); LayoutFooter(); LayoutRows();
            }
            catch { /* harmless */ }
        }

        // ------------------------------------------------------------------
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // dark title bar; ignored where unsupported
            try
            {
                int on = 1;
                // Tries attribute 20 first and falls back to 19 only when that call returns a
                // nonzero error; any exception from the native call is ignored.
                if (DwmSetWindowAttribute(Handle, 20, ref on, 4) != 0)
                    DwmSetWindowAttribute(Handle, 19, ref on, 4);
            }
            catch { }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Embedded, the host calls Start so it can pass the config it already loaded.
            if (!Embedded) Start(null);   // when embedded, the host calls Start itself
        }

        /// <summary>Runs the checks once. The launcher passes the config it already loaded.</summary>
        public async void Start(Config given)
        {
            if (started) return;
            started = true;

            // Asks uxtheme to draw the list with the dark Explorer theme; any failure leaves the
            // default look.
            try { SetWindowTheme(list.Handle, "DarkMode_Explorer", null); } catch { }
            LayoutHeader(); LayoutFooter(); LayoutRows();
            // busy stays true during the config load so that any RunChecks call in that time only
            // sets pending instead of running with the default config.
            busy = true;
            foreach (var r in rows) r.SetResult(new CheckResult(St.Checking, "CHECKING", "Looking...", new Act[0]));

            // Loading is done on a worker thread when no config is given, so the window stays
            // responsive while every row shows the checking placeholder.
            cfg = given ?? await Task.Run(() => Config.Load(false));
            if (ConfigLoaded != null) ConfigLoaded(cfg);
            defs = Checks.All(cfg);
            // Relies on Checks.All returning the same number of definitions in the same order as
            // the rows built in the constructor.
            for (int i = 0; i < rows.Count; i++) rows[i].Def = defs[i];
            // pending is cleared because the RunChecks below already covers any request made
            // during loading.
            busy = false; pending = false;
            RunChecks();
            firstRunDone = true;
            // The update button appears only top-level and only when Sys.VersionLess reports this
            // app's version below the config's latest version.
            updateBtn.Visible = !Embedded && Sys.VersionLess(Config.AppVersion, cfg.LatestCheckerVersion);
            LayoutHeader();

            // Until this fetch returns, status is the empty ServerStatus and the header badge
            // shows the checking text; Invalidate repaints it with the result.
            status = await Task.Run(() => ServerStatus.Fetch(cfg.StatusUrl));
            header.Invalidate();
            SaveShot();
        }

        // ------------------------------------------------------------------
        public async void RunChecks()
        {
            // Collapses overlapping requests: the running pass will start exactly one more pass
            // when it finishes, however many calls arrived meanwhile.
            if (busy) { pending = true; return; }   // an action finished mid-check: run again after
            busy = true;
            lastRun = DateTime.Now;
            recheckBtn.Enabled = false;
            // Checks run one after another on a worker thread; the results list keeps definition
            // order, which matches row order.
            var results = await Task.Run(() =>
            {
                var collected = new List<CheckResult>();
                foreach (var d in defs)
                {
                    if (Checks.Demo) collected.Add(Checks.DemoResult(d.Key, cfg));
                    else
                    {
                        CheckResult r;
                        try { r = d.Run(); }
                        catch (Exception ex) { r = new CheckResult(St.Warn, "ERROR", "Couldn't check this: " + ex.Message, new Act[0]); }
                        collected.Add(r);
                    }
                }
                return collected;
            });
            for (int i = 0; i < rows.Count; i++)
            {
                CheckResult forced;
                var key = rows[i].Def.Key;
                // An override for the row's key, such as install progress, wins over the fresh
                // result so a refresh doesn't hide an operation that is still running.
                rows[i].SetResult(overrides.TryGetValue(key, out forced) ? forced : results[i]);
            }
            recheckBtn.Enabled = true; busy = false;
            LayoutRows();
            footer.Invalidate();
            UpdateJoinButton();
            // ChecksDone fires after every completed pass, including the one that Start triggers.
            if (ChecksDone != null) ChecksDone();
            // Runs after listeners are notified, so a queued request gets a complete pass of its
            // own.
            if (pending) { pending = false; RunChecks(); }   // an action finished while this ran: show new results
        }

        public void AfterAction()
        {
            // Clearing lastRun lets the next Activated rerun checks at once; BeginInvoke queues
            // the rerun on the UI thread so this is callable after any await.
            lastRun = DateTime.MinValue;
            BeginInvoke(new Action(RunChecks));
        }

        /// <summary>
        /// Returns the row count only when every row has a finished (non-checking) result and 0
        /// while any row is still checking or empty.
        /// </summary>
        public int TotalCount { get { return rows.Count(r => r.Result != null && r.Result.Status != St.Checking) == rows.Count ? rows.Count : 0; } }
        public int ReadyCount { get { return rows.Count(r => r.Result != null && (r.Result.Status == St.Ok || r.Result.Status == St.Optional)); } }
        public int BlockerCount { get { return CountNotReady(true); } }

        private int CountNotReady(bool requiredOnly)
        {
            // A row counts as not ready when it has a result that is neither Ok nor Optional; with
            // requiredOnly, rows whose definition isn't Required are skipped.
            return rows.Count(r => r.Result != null && r.Result.Status != St.Ok && r.Result.Status != St.Optional
                && (!requiredOnly || r.Def.Required));
        }

        // ------------------------------------------------------------------
        private void UpdateJoinButton()
        {
            var blockers = CountNotReady(true);
            // With blockers the button stays active but changes to the secondary style and "JOIN
            // ANYWAY" wording.
            joinBtn.Text = blockers == 0 ? "JOIN WELSAVEX" : "JOIN ANYWAY";
            joinBtn.Primary = blockers == 0;
            joinBtn.Invalidate();
        }

        private void Join()
        {
            if (CountNotReady(true) > 0)
            {
                // Lists the same required, not-ready rows that CountNotReady counts, one title per
                // line.
                var missing = string.Join("\n", rows.Where(r => r.Def.Required && r.Result != null && r.Result.Status != St.Ok && r.Result.Status != St.Optional)
                    .Select(r => "  - " + r.Def.Title));
                if (MessageBox.Show(this,
                        "These still need sorting, so joining will probably fail:\n\n" + missing + "\n\nTry anyway?",
                        "WELSAVEX", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                    return;
            }

            // Joins through a registered protocol when available, otherwise by starting the known
            // executable with the quoted join URI, otherwise explains that the tool must be
            // installed first.
            var f = Checks.F;
            if (f.CmProtocol) Sys.Open(cfg.JoinUri);
            else if (f.CmExe != null) Sys.Run(f.CmExe, "\"" + cfg.JoinUri + "\"");
            else MessageBox.Show(this, "Content Manager is needed to join. Use \"Install it for me\" on the Content Manager line first.",
                "WELSAVEX", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>Downloads Content Manager's own zip and unpacks it where it belongs.</summary>
        public async void InstallContentManager()
        {
            string dir = Sys.CmInstallDir;
            // A unique temp folder, using the first 8 hex characters of a new GUID, keeps
            // concurrent or leftover downloads apart; the finally block removes it.
            string tmp = Path.Combine(Path.GetTempPath(), "welsavex-cm-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(tmp);
                string zip = Path.Combine(tmp, "cm.zip");
                // SetRow records an override, so checks that rerun during the download keep
                // showing this progress instead of their own result.
                SetRow("cm", St.Checking, "Downloading Content Manager...");

                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.UserAgent] = "MelnoLor/" + Config.AppVersion;
                    wc.DownloadProgressChanged += delegate (object s, DownloadProgressChangedEventArgs e)
                    {
                        SetRow("cm", St.Checking, "Downloading Content Manager... " + e.ProgressPercentage + "%");
                    };
                    // Progress events update the "cm" row with the percentage reported by
                    // WebClient until the file is complete.
                    await wc.DownloadFileTaskAsync(new Uri(cfg.CmZip), zip);
                }

                SetRow("cm", St.Checking, "Unpacking...");
                // Extraction and copying run on a worker thread; any exception here goes to the
                // catch block below.
                string exe = await Task.Run(() =>
                {
                    // The app folder is the one holding the exe.
                    string inner = Path.Combine(tmp, "x");
                    ZipFile.ExtractToDirectory(zip, inner);
                    // Prefer an exe whose name starts with "Content Manager".
                    var found = Directory.GetFiles(inner, "*.exe", SearchOption.AllDirectories)
                                         .OrderBy(p => Path.GetFileName(p).StartsWith("Content Manager", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                                         .FirstOrDefault();
                    if (found == null) throw new Exception("The download didn't contain Content Manager.");
                    // The chosen executable's folder is treated as the application root, so any
                    // wrapper folders inside the zip are dropped.
                    string src = Path.GetDirectoryName(found);

                    Directory.CreateDirectory(dir);
                    foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                    {
                        // Rebuilds each path relative to the source root: with src "C:\t\x\App"
                        // and file "C:\t\x\App\data\a.dll", rel is "data\a.dll"; existing files
                        // are overwritten.
                        string rel = f.Substring(src.Length).TrimStart('\\', '/');
                        string to = Path.Combine(dir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.Copy(f, to, true);
                    }
                    return Path.Combine(dir, Path.GetFileName(found));
                });

                // Remember where it went.
                State.Set("cm_path", exe);
                MakeShortcut(exe);
                // The override is removed before AfterAction reruns checks, so the row then shows
                // the real check result.
                overrides.Remove("cm");
                Sys.Run(exe, null);
                MessageBox.Show(this, "Content Manager is installed and opening now (there's a shortcut on your desktop too).\n\n"
                    + "First time: point it at your Assetto Corsa folder when it asks. Then come back here.",
                    "WELSAVEX", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                overrides.Remove("cm");
                MessageBox.Show(this, "Couldn't install Content Manager automatically:\n" + ex.Message + "\n\nUse Download instead: unzip it into a folder like Documents\\Content Manager and run it.",
                    "WELSAVEX", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Temp cleanup failures are ignored; AfterAction always runs so rows refresh on
                // both success and failure.
                try { Directory.Delete(tmp, true); } catch { }
                AfterAction();
            }
        }

        private static void MakeShortcut(string exe)
        {
            try
            {
                // Creates the desktop shortcut through the WScript.Shell COM object using
                // late-bound calls; any failure is swallowed, so install success never depends on
                // it.
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Content Manager.lnk");
                var t = Type.GetTypeFromProgID("WScript.Shell");
                object sh = Activator.CreateInstance(t);
                object s = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
                var st = s.GetType();
                st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { exe });
                st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { Path.GetDirectoryName(exe) });
                st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
            }
            catch { }
        }

        private CheckRow RowFor(string key) { return rows.FirstOrDefault(r => r.Def.Key == key); }

        private void SetRow(string key, St st, string msg)
        {
            // Every forced result gets the "INSTALLING" badge regardless of the status passed in.
            overrides[key] = new CheckResult(st, "INSTALLING", msg, new Act[0]);
            var row = RowFor(key);
            if (row != null) row.SetResult(overrides[key]);
            LayoutRows();
        }

        // ------------------------------------------------------------------
        // layout + paint
        // ------------------------------------------------------------------
        private void LayoutRows()
        {
            if (list == null) return;
            list.SuspendLayout();
            int w = list.ClientSize.Width - list.Padding.Horizontal;
            // AutoScrollPosition.Y is negative when scrolled, so adding it places rows in scrolled
            // coordinates: scrolled down 100 px, the first row sits at Padding.Top − 100.
            int y = list.Padding.Top + list.AutoScrollPosition.Y;
            foreach (var row in rows)
            {
                // Each row reports the height it needs at this width, and rows are stacked with an
                // S(10) gap.
                int h = row.MeasureHeight(w);
                row.SetBounds(list.Padding.Left, y, w, h);
                row.LayoutButtons();
                y += h + S(10);
            }
            // Subtracting the scroll offset again gives the full content height, which sets the
            // scroll range.
            list.AutoScrollMinSize = new Size(0, (y - list.AutoScrollPosition.Y) + list.Padding.Bottom);
            list.ResumeLayout();
        }

        private void LayoutHeader()
        {
            var sz = updateBtn.PreferredSize;
            // Right-aligned 20 px from the header's edge, below the status pill.
            updateBtn.SetBounds(header.Width - S(20) - sz.Width, S(76), sz.Width, sz.Height);
        }

        private void LayoutFooter()
        {
            int h = S(52), y = S(30);
            var sz = joinBtn.PreferredSize;
            // The join button is at least S(190) wide; the recheck and help buttons are placed
            // leftward from it with 10 and 6 px gaps.
            int jw = Math.Max(S(190), sz.Width);
            joinBtn.SetBounds(footer.Width - S(20) - jw, y, jw, h);
            var rc = recheckBtn.PreferredSize;
            // Smaller buttons are centered on the join button's height: with k = 1 they sit at 30
            // + (52 − 38) / 2 = 37.
            recheckBtn.SetBounds(joinBtn.Left - S(10) - rc.Width, y + (h - S(38)) / 2, rc.Width, S(38));
            var hl = helpBtn.PreferredSize;
            helpBtn.SetBounds(recheckBtn.Left - S(6) - hl.Width, y + (h - S(38)) / 2, hl.Width, S(38));
        }

        private void PaintHeader(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            int left = S(20);
            // The logo shifts the title text right by 80 px; embedded or without a logo, the text
            // starts at the left margin.
            if (!Embedded && logo != null)
            {
                g.DrawImage(logo, new Rectangle(left, S(22), S(64), S(64)));
                left += S(80);
            }
            // Embedded, the title is drawn in a temporary bold font of the same pixel size,
            // disposed after drawing; otherwise fEmbedded is null and fTitle is used.
            using (var fEmbedded = Embedded ? new Font("Segoe UI", fTitle.Size, FontStyle.Bold, GraphicsUnit.Pixel) : null)
                TextRenderer.DrawText(g, Embedded ? "Setup check" : "SETUP CHECK", fEmbedded ?? fTitle,
                    new Point(left - S(3), S(24)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, "Everything you need before you hit the street.", fSub,
                new Point(left, S(60)), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

            if (!Embedded)
            {
                using (var br = new SolidBrush(Theme.Red))
                    g.FillRectangle(br, 0, header.Height - S(3), header.Width, S(3));
            }

            string txt; Color col;
            if (!status.Known) { txt = "SERVER  ·  CHECKING"; col = Theme.Muted; }
            else if (!status.Online) { txt = "SERVER OFFLINE"; col = Theme.Red; }
            else
            {
                col = Theme.Ok;
                // Player count shows only when Players is zero or more, and slots only when
                // positive: 12 players of 24 slots give "SERVER ONLINE  ·  12/24 DRIVING", 12 with
                // no slots give "12 DRIVING".
                txt = "SERVER ONLINE" + (status.Players >= 0 ? "  ·  " + status.Players + (status.Slots > 0 ? "/" + status.Slots : "") + " DRIVING" : "");
            }
            var ts = TextRenderer.MeasureText(g, txt, fBadge, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The pill is the text width plus 34 px of room for the dot and margins; its corner
            // radius is half its height, giving round ends.
            int bw = ts.Width + S(34), bh = S(28);
            var pill = new Rectangle(header.Width - S(20) - bw, S(28), bw, bh);
            Glass.Box(g, pill, bh / 2f, Glass.Panel, Glass.Border);
            Glass.Dot(g, pill.X + S(15), pill.Y + bh / 2f, S(8), col);
            TextRenderer.DrawText(g, txt, fBadge, new Point(pill.X + S(26), pill.Y + (bh - ts.Height) / 2), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // The server name and version are measured so the line ends flush with the pill's
            // right edge, just below it.
            if (!Embedded)
                TextRenderer.DrawText(g, cfg.ServerName.ToUpperInvariant() + "  ·  v" + Config.AppVersion, fBadge,
                    new Point(pill.Right - TextRenderer.MeasureText(g, cfg.ServerName.ToUpperInvariant() + "  ·  v" + Config.AppVersion, fBadge, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width, pill.Bottom + S(8)),
                    Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }

        private void PaintFooter(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            int total = rows.Count;
            int ready = rows.Count(r => r.Result != null && (r.Result.Status == St.Ok || r.Result.Status == St.Optional));
            // Any row with no result or a checking result makes the footer show the checking line
            // instead of counts.
            bool checking = rows.Any(r => r.Result == null || r.Result.Status == St.Checking);
            int blockers = CountNotReady(true);

            string line1; Color c1;
            if (checking) { line1 = "Checking your PC..."; c1 = Theme.Muted; }
            else if (ready == total) { line1 = "All set. See you on the street."; c1 = Theme.Ok; }
            else if (blockers == 0) { line1 = string.Format("{0} of {1} ready. You can drive, the rest makes it better.", ready, total); c1 = Theme.Warn; }
            else { line1 = string.Format("{0} of {1} ready. Sort the red ones, then join.", ready, total); c1 = Theme.Text; }

            // Text stops 40 px short of the help button so it never runs under the buttons, with
            // at least 100 px kept.
            int maxW = Math.Max(S(100), helpBtn.Left - S(40));
            TextRenderer.DrawText(g, line1, fFootBig, new Rectangle(S(20), S(26), maxW, S(24)), c1,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g,
                "Missing cars and maps download by themselves when you join from the Play tab.",
                fFoot, new Rectangle(S(20), S(54), maxW, S(40)), Theme.Muted,
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
}
