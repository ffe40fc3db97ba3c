/*
 * The launcher window and its start-up. When the window is first shown it fetches the server
 * status, then runs a check that gets the manifest, may hand over to a newer launcher, loads the
 * release notes and compares local files on a worker thread. The Play button either starts the
 * game or downloads what is missing and checks again. `_busy` keeps checks and downloads from
 * overlapping, `_ready` decides whether Play launches, and `_manifest` carries the last fetched
 * manifest from the check to the download. One cancellation source, cancelled when the form
 * closes, stops any fetch or download in flight.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BannerOnline.Launcher
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A self-update leaves the previous launcher here first; now that running
            // again is proof the new one works, delete it.
            Updater.CleanOldLauncher();
            // The flag is set when any argument exactly equals "--auto", so the form runs
            // unattended.
            Application.Run(new LauncherForm(Environment.GetCommandLineArgs().Contains("--auto")));
        }
    }

    sealed class LauncherForm : Form
    {
        readonly Label _status = new Label();
        readonly Label _server = new Label();
        readonly Label _version = new Label();
        readonly RichTextBox _notes = new RichTextBox();
        readonly GoldBar _bar = new GoldBar();
        readonly Button _play = new Button();
        readonly Button _repair = new Button();
        /// <summary>
        /// One token is shared by every fetch, scan and download; it is cancelled only in
        /// FormClosing and never replaced.
        /// </summary>
        readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        /// <summary>
        /// Stays null until a manifest fetch succeeds; PlayOrUpdate runs a check instead of a
        /// download while it is null.
        /// </summary>
        Updater.Manifest _manifest;
        /// <summary>
        /// `_busy` is true while a check or download runs and blocks re-entry; `_ready` is true
        /// only when Play should start the game rather than update it.
        /// </summary>
        bool _busy, _ready;
        // The smoke test uses this and leaves a log.
        readonly bool _auto;
        void Log(string line)
        {
            // Outside auto mode nothing is written; in auto mode each line is appended to
            // launcher.log under `Updater.Root` with a time stamp.
            if (!_auto) return;
            File.AppendAllText(Path.Combine(Updater.Root, "launcher.log"), DateTime.Now.ToString("HH:mm:ss") + " " + line + Environment.NewLine);
        }

        static readonly Color Back = Color.FromArgb(20, 22, 28);
        static readonly Color Panel = Color.FromArgb(30, 33, 42);
        static readonly Color Gold = Color.FromArgb(226, 186, 96);
        static readonly Color Text_ = Color.FromArgb(226, 222, 210);
        static readonly Color Faint = Color.FromArgb(150, 146, 138);
        static readonly Color Green = Color.FromArgb(110, 200, 120);
        static readonly Color Red = Color.FromArgb(220, 100, 90);

        public LauncherForm(bool auto = false)
        {
            _auto = auto;
            Text = "Banner Online";
            ClientSize = new Size(960, 640);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Back;
            DoubleBuffered = true;
            Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon can't be read, the form keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The hall: the game's own splash filling the window. GDI+ reads an image from its
            // stream as it draws, so the window keeps a copy made while the stream is open.
            using (var s = typeof(LauncherForm).Assembly.GetManifestResourceStream("BannerOnline.Launcher.Background.jpg"))
                if (s != null) { BackgroundImage = new Bitmap(Image.FromStream(s)); BackgroundImageLayout = ImageLayout.Stretch; }

            _server.SetBounds(ClientSize.Width - 236, 16, 220, 30);
            _server.TextAlign = ContentAlignment.MiddleCenter;
            _server.BackColor = Glass(200);
            _server.ForeColor = Faint;
            _server.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            _server.Text = "Server: checking…";

            var notesHolder = new Panel { BackColor = Glass(215) };
            notesHolder.SetBounds(ClientSize.Width - 384, 232, 368, 296);
            var head = new Label { Text = "WHAT'S NEW", ForeColor = Gold, BackColor = Color.Transparent,
                Font = new Font("Georgia", 12, FontStyle.Bold), AutoSize = true, Location = new Point(16, 12) };
            _notes.SetBounds(16, 42, notesHolder.Width - 24, notesHolder.Height - 54);
            _notes.ReadOnly = true;
            _notes.BorderStyle = BorderStyle.None;
            _notes.BackColor = Color.FromArgb(22, 24, 30);
            _notes.ForeColor = Text_;
            _notes.Font = new Font("Segoe UI", 9.5f);
            _notes.ScrollBars = RichTextBoxScrollBars.Vertical;
            _notes.Text = "Looking for updates…";
            _notes.TabStop = false;
            // The read-only notes pass focus straight back to Play, so Enter and Space keep
            // pressing Play.
            _notes.GotFocus += delegate { ActiveControl = _play; };
            notesHolder.Controls.AddRange(new Control[] { head, _notes });

            var footer = new Panel { BackColor = Glass(225) };
            footer.SetBounds(0, ClientSize.Height - 100, ClientSize.Width, 100);
            _status.SetBounds(24, 12, 560, 24);
            _status.BackColor = Color.Transparent;
            _status.ForeColor = Text_;
            _bar.SetBounds(24, 40, 560, 10);
            _version.SetBounds(24, 60, 300, 28);
            _version.BackColor = Color.Transparent;
            _version.ForeColor = Faint;
            _version.TextAlign = ContentAlignment.MiddleLeft;

            Style(_repair, "Repair", false);
            _repair.SetBounds(ClientSize.Width - 374, 24, 120, 52);
            // Repair is the same check with `full` set, which scans every file.
            _repair.Click += async delegate { await Check(full: true); };
            Style(_play, "Please wait", true);
            _play.SetBounds(ClientSize.Width - 240, 24, 216, 52);
            _play.Enabled = false;    // until we know there's something to play
            _play.Click += async delegate { await PlayOrUpdate(); };

            footer.Controls.AddRange(new Control[] { _status, _bar, _version, _repair, _play });
            Controls.AddRange(new Control[] { _server, notesHolder, footer });

            // The server status comes first so it shows while the slower check runs; the
            // interactive path ends once the check returns.
            Shown += async delegate
            {
                await RefreshServer();
                await Check(full: false);
                // Only the automatic test goes on from here.
                if (!_auto) return;
                Log("checked: " + _status.Text + " (server: " + _server.Text + ")");
                // An update is tried only when the check fetched a manifest and found work to do;
                // after it, READY or NOT READY is logged and the window closes.
                if (!_ready && _manifest != null)
                {
                    var began = DateTime.Now;
                    await PlayOrUpdate();
                    Log(string.Format("after the update ({0:0} s): {1}", (DateTime.Now - began).TotalSeconds, _status.Text));
                }
                Log(_ready ? "READY" : "NOT READY");
                Close();
            };
            FormClosing += delegate(object _, FormClosingEventArgs e)
            {
                // Closing during a download asks first, and No keeps the window open; otherwise
                // the shared token is cancelled so running work ends.
                if (_busy && MessageBox.Show(this, "An update is downloading. Stop it and close?", "Banner Online",
                    MessageBoxButtons.YesNo) == DialogResult.No) { e.Cancel = true; return; }
                _cancel.Cancel();
            };

            // Every 30 seconds the status label is refreshed, even while a download runs.
            var timer = new System.Windows.Forms.Timer { Interval = 30000 };
            timer.Tick += async delegate { await RefreshServer(); };
            timer.Start();
        }

        /// <summary>
        /// The same near-black at a chosen opacity, e.g. 200 of 255 for the server label, so the
        /// splash shows faintly through.
        /// </summary>
        static Color Glass(int alpha) { return Color.FromArgb(alpha, 14, 15, 20); }

        static void Style(Button b, string text, bool primary)
        {
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Gold;
            b.BackColor = primary ? Gold : Panel;
            b.ForeColor = primary ? Color.FromArgb(30, 24, 12) : Gold;
            b.Font = new Font("Segoe UI", primary ? 13 : 10.5f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
        }

        async Task RefreshServer()
        {
            // A missing result and a server reported down both show as offline in red.
            var s = await Updater.FetchStatus();
            _server.Text = s.HasValue && s.Value.Up
                ? "Server online · " + s.Value.Players + " playing"
                : "Server offline";
            _server.ForeColor = s.HasValue && s.Value.Up ? Green : Red;
        }

        Progress<(long done, long total, string phase)> Reporter()
        {
            return new Progress<(long done, long total, string phase)>(p =>
            {
                // Progress is scaled to thousandths for GoldBar, e.g. 512 MB done of 2048 MB gives
                // 250. A zero total gives 0, and the bar never passes 1000.
                _bar.Value = p.total > 0 ? (int)Math.Min(1000, p.done * 1000 / p.total) : 0;
                _status.Text = p.phase + "   " + Mb(p.done) + " of " + Mb(p.total);
            });
        }

        /// <summary>
        /// Whole mebibytes rounded, e.g. 1,572,864 bytes is 1.5 and shows as "2 MB".
        /// </summary>
        static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0") + " MB"; }

        // Has the server got something we don't? A full check goes through every file.
        async Task Check(bool full)
        {
            // A second click while a check or download runs returns at once.
            if (_busy) return;
            _busy = true;
            _play.Enabled = _repair.Enabled = false;
            // Cleared first so Play can never start the game from a half-finished check.
            _ready = false;
            // The folder releases are made from keeps the state and the signed manifest;
            // if those are here, this is not where to launch from.
            if (File.Exists(Path.Combine(Updater.Root, "state.json")) &&
                File.Exists(Path.Combine(Updater.Root, "manifest.sig")))
            {
                _status.Text = "This is where releases are made: copy BannerLauncher.exe to a folder of its own" +
                    " (e.g. Documents › Banner Online) and run it there.";
                // This return comes before the try, so the finally never runs and both buttons
                // stay disabled.
                _busy = false; _repair.Enabled = false; _play.Text = "—"; return;
            }
            try
            {
                _status.Text = "Looking for updates…";
                _manifest = await Updater.FetchManifest(_cancel.Token);
                // Self-update is skipped in auto mode and when `--no-self-update` is given.
                if (!_auto && !Environment.GetCommandLineArgs().Contains("--no-self-update") && Updater.LauncherOutdated(_manifest))
                {
                    _status.Text = "Updating the launcher…";
                    // The new launcher is started from the returned path. `_busy` is cleared
                    // before Close so FormClosing doesn't ask about a download.
                    var path = await Updater.UpdateLauncher(_manifest, _cancel.Token);
                    Process.Start(path);
                    _busy = false;
                    Close();
                    return;
                }
                _version.Text = "Version " + _manifest.Version;
                var notes = await Updater.FetchNotes(_manifest);
                _notes.Text = notes != "" ? notes : "No notes for this version.";

                _status.Text = full ? "Checking every file…" : "Checking your files…";
                // A local copy, so the worker thread uses this manifest even if `_manifest` is
                // replaced meanwhile. The reporter is made here, so its progress runs on this thread.
                var manifest = _manifest;
                var progress = Reporter();
                var missing = await Task.Run(delegate
                    { return Updater.Missing(manifest, full, progress, _cancel.Token); });

                // When nothing is missing, files left over from earlier versions are removed and
                // Play starts the game.
                if (missing.Count == 0)
                {
                    Updater.RemoveStale(manifest);
                    _ready = true;
                    _bar.Value = 1000;
                    _status.Text = full ? "Every file checked: the game is ready." : "The game is up to date.";
                    _play.Text = "PLAY";
                    return;
                }
                // Total bytes to fetch, shown both as the size of an update and as the size of a
                // first install.
                var total = missing.Sum(f => f.Size);
                _bar.Value = 0;
                _status.Text = File.Exists(Updater.GameExe)
                    ? "An update is ready: " + Mb(total) + " to download."
                    : "The game needs to be downloaded: " + Mb(total) + ".";
                _play.Text = File.Exists(Updater.GameExe) ? "UPDATE" : "INSTALL";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failed check still leaves Play usable: it says PLAY if the game executable is
                // present, otherwise RETRY.
                _status.Text = "Couldn't check for updates: " + Describe(ex);
                _play.Text = File.Exists(Updater.GameExe) ? "PLAY" : "RETRY";
                // Launching is allowed only when the executable exists and no manifest has ever
                // been fetched; if an earlier manifest is held, Play takes the update path
                // instead.
                _ready = File.Exists(Updater.GameExe) && _manifest == null;   // last known good install
            }
            finally { _busy = false; _play.Enabled = _repair.Enabled = true; }
        }

        async Task PlayOrUpdate()
        {
            if (_ready)
            {
                try
                {
                    // The game runs from its own folder as working directory, and the launcher
                    // closes once it has started.
                    Process.Start(new ProcessStartInfo(Updater.GameExe) { WorkingDirectory = Updater.GameFolder, UseShellExecute = false });
                    Close();
                }
                catch (Exception ex) { _status.Text = "Couldn't start the game: " + Describe(ex); }
                return;
            }
            // Without a manifest there is nothing to download against, so Play only repeats the
            // check.
            if (_manifest == null) { await Check(full: false); return; }

            _busy = true;
            _play.Enabled = _repair.Enabled = false;
            try
            {
                var manifest = _manifest;
                // The missing list is worked out again with a quick check, so files changed since
                // the last check are included.
                var missing = await Task.Run(delegate
                    { return Updater.Missing(manifest, false, null, _cancel.Token); });
                await Updater.Download(manifest, missing, Reporter(), _cancel.Token);
                Updater.RemoveStale(manifest);
                // Cleared before the recheck, because Check returns at once while `_busy` is set.
                _busy = false;
                await Check(full: false);
                return;
            }
            catch (OperationCanceledException) { }
            catch (UnauthorizedAccessException)
            {
                // Write access being refused gets its own advice to move the launcher.
                _status.Text = "This folder can't be written to: move the launcher to a folder of your own (not Program Files).";
            }
            catch (Exception ex)
            {
                _status.Text = "The download stopped: " + Describe(ex) + " Press Update to carry on.";
            }
            // Reached only after a cancel or failure, since success returns inside the try.
            _busy = false; _play.Enabled = _repair.Enabled = true;
        }

        static string Describe(Exception e)
        {
            // Network failures get one plain phrase; any other error shows its own message.
            return e is HttpRequestException ? "the server can't be reached." : e.Message;
        }
    }

    // The progress bar: a gold gradient on dark, painted by hand.
    sealed class GoldBar : Control
    {
        /// <summary>
        /// Progress in thousandths, 0 to 1000, always kept in range by `Value`.
        /// </summary>
        int _value;
        public GoldBar()
        {
            // The bar is drawn entirely in OnPaint, double-buffered and redrawn on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
        }
        /// <summary>
        /// Out-of-range values are clamped, e.g. 1500 becomes 1000 and -5 becomes 0; every set
        /// triggers a repaint.
        /// </summary>
        public int Value { get { return _value; } set { _value = Math.Max(0, Math.Min(1000, value)); Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            using (var back = new SolidBrush(Color.FromArgb(40, 42, 50)))
                e.Graphics.FillRectangle(back, ClientRectangle);
            // The filled width comes from the bar width and the value, e.g. 250 on a 560-pixel bar
            // fills 140 pixels.
            int fill = (int)(Width * (_value / 1000.0));
            // At zero nothing is filled. The brush spans only the filled part, so the vertical
            // gradient looks the same at any progress.
            if (fill > 0)
                using (var g = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(1, fill), Height),
                    Color.FromArgb(246, 210, 120), Color.FromArgb(196, 146, 52), LinearGradientMode.Vertical))
                    e.Graphics.FillRectangle(g, 0, 0, fill, Height);
        }
    }

}
