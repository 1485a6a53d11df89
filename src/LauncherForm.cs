using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalleonsWake.Launcher
{
    public sealed class LauncherForm : Form
    {
        /// <summary>
        /// These are the source art size in pixels. All hit boxes and text positions are in these
        /// units and are multiplied by _s.
        /// </summary>
        const int ArtW = 960, ArtH = 737;
        static readonly Rectangle PlayArt = new Rectangle(345, 643, 270, 62);
        static readonly Rectangle SettingsArt = new Rectangle(95, 668, 210, 40);
        static readonly Rectangle QuitArt = new Rectangle(655, 668, 210, 40);

        readonly Image _art;
        float _s = 1;
        string _status = "Checking for updates…";
        double? _progress;
        bool _canPlay, _busy, _retry;
        Rectangle? _hover;
        string _version = "";
        readonly Updater _updater = new Updater(Program.UpdateUrl, Program.GameDir);
        readonly CancellationTokenSource _closing = new CancellationTokenSource();

        public LauncherForm()
        {
            _art = Image.FromStream(GetType().Assembly.GetManifestResourceStream("art.jpg"));
            Icon = new Icon(GetType().Assembly.GetManifestResourceStream("icon.ico"));
            Text = "Galleon's Wake";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(7, 14, 26);
            FitToScreen();
        }

        void FitToScreen()
        {
            // DeviceDpi can be 0 before the handle exists, so 96 is used as the baseline.
#if MONO
            int dpi = 96;
#else
            int dpi = DeviceDpi > 0 ? DeviceDpi : 96;
#endif
            var wa = Screen.FromControl(this).WorkingArea;
            // The scale is the smaller of two values: 85% of the DPI scale, or 90% of the work
            // area. For example, at 96 DPI on a 1920×1040 work area, it is min(0.85, 1.8, 1.27),
            // which is 0.85, giving a client size of 816×626.
            _s = Math.Min(dpi / 96f * 0.85f,
                Math.Min(wa.Width * 0.9f / ArtW, wa.Height * 0.9f / ArtH));
            ClientSize = new Size((int)(ArtW * _s), (int)(ArtH * _s));
        }

#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e) { base.OnDpiChanged(e); FitToScreen(); Invalidate(); }
#endif
        Rectangle Scaled(Rectangle r) => new Rectangle((int)(r.X * _s), (int)(r.Y * _s), (int)(r.Width * _s), (int)(r.Height * _s));

        protected override void OnShown(EventArgs e) { base.OnShown(e); _ = UpdateAsync(verifyAll: false); }
        protected override void OnFormClosing(FormClosingEventArgs e) { _closing.Cancel(); base.OnFormClosing(e); }

        void Status(string text, double? progress = null)
        {
            if (InvokeRequired) { BeginInvoke((Action)(() => Status(text, progress))); return; }
            _status = text; _progress = progress; Invalidate();
        }

        async Task UpdateAsync(bool verifyAll)
        {
            // One pass at a time. This is checked and set on the UI thread before the first await,
            // so a second click cannot start a run that would overlap.
            if (_busy) return;
            _busy = true; _canPlay = false; _retry = false;
            var ct = _closing.Token;
            var installed = _updater.LoadInstalled();

            try
            {
                // 1. The manifest.
                Manifest manifest;
                Status("Checking for updates…");
                try
                {
                    manifest = await _updater.FetchManifestAsync(ct);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    if (_updater.HasGame(installed))
                    {
                        _version = installed.Version;
                        Ready("Can't reach the update server, so you'll play the version you have.");
                        return;
                    }
                    _retry = true;
                    Status("Can't reach the update server. Check your connection, then press PLAY to try again.");
                    return;
                }

                // 1b. The launcher itself: the running file can't be replaced, but a
                //     copy can be swapped once we've exited.
                var self = manifest.Launcher;
                // Skip the swap when the running file already matches the published hash, even if
                // the version number is higher, so a launcher that was installed by hand does not
                // replace itself in a loop.
                if (self != null && self.Version > Program.Version
                    && Updater.HashFile(Application.ExecutablePath) != self.Sha256)
                {
                    Status("Updating the launcher…");
                    var next = Path.Combine(Program.InstallDir, "GalleonsWakeLauncher.new.exe");
                    // If the download fails, the game update still goes ahead with the current
                    // launcher.
                    if (await _updater.DownloadLauncherAsync(self, next, ct))
                    {
                        // The new copy gets this process's id and path so that it can wait for
                        // this process to exit before copying over the file. Close() must follow,
                        // because the running file stays locked until this process exits.
                        Process.Start(new ProcessStartInfo(next,
                            $"--replace {Process.GetCurrentProcess().Id} \"{Application.ExecutablePath}\"")
                        { UseShellExecute = false });
                        Close();
                        return;
                    }
                }

                // 2. The game — which can't be changed while it's running.
                while (GameRunning())
                {
                    Status("Close Galleon's Wake to finish updating.");
                    // The delay uses the closing token, so closing the window ends the wait
                    // through OperationCanceledException.
                    await Task.Delay(2000, ct);
                }
                Directory.CreateDirectory(Program.GameDir);

                // 3. What's stale.
                var status = new Progress<string>(s => Status(s));
                // Hashing can take a long time, so it runs off the UI thread. Status messages come
                // back through Progress, which posts to the thread it was created on.
                var need = await Task.Run(() => _updater.Plan(manifest, installed, verifyAll, status, ct), ct);

                // 4. Download.
                if (need.Count > 0)
                {
                    var total = need.Sum(f => f.DownloadSize);
                    var firstInstall = !_updater.HasGame(installed);
                    var label = firstInstall ? "Downloading Galleon's Wake" : "Downloading the update";
                    var progress = new Progress<(long Done, long Total, string What)>(p =>
                        Status($"{label}: {Mb(p.Done)} of {Mb(p.Total)}", p.Total == 0 ? 1 : (double)p.Done / p.Total));
                    Status($"{label}: 0 of {Mb(total)}", 0);
                    await Task.Run(() => _updater.DownloadAsync(need, progress, ct), ct);
                }

                // 5. Finish the install.
                await Task.Run(() => _updater.Finish(manifest), ct);
                _version = manifest.Version;
                Ready(need.Count > 0 ? "Updated. Ready to set sail!" : "Up to date. Ready to set sail!");
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                _retry = true;
                Status("The update didn't finish (" + e.Message + "). Press PLAY to try again.");
            }
            finally
            {
                // This runs on every exit path, including the early returns, so the busy flag
                // always clears and the play button is painted again.
                _busy = false; Invalidate();
            }
        }

        void Ready(string text) { _canPlay = true; Status(text); }

        /// <summary>
        /// Sizes under 1 GiB show as whole MB; for example, 524288000 bytes shows as "500 MB".
        /// Larger sizes show as GB with two decimals; for example, 1610612736 bytes shows as "1.50
        /// GB".
        /// </summary>
        static string Mb(long bytes) => bytes < 1024 * 1024 * 1024
            ? $"{bytes / 1048576.0:0} MB" : $"{bytes / 1073741824.0:0.00} GB";

        /// <summary>Is the installed game running? Files it holds open can't be written, so
        /// updating around it would leave both old and new behind.</summary>
        static bool GameRunning() => Process.GetProcessesByName("GalleonsWake").Count(p =>
        {
            // Only a process started from this game folder blocks the update. Reading MainModule
            // can throw for processes we can't inspect, and those are ignored. Every process is
            // visited, not just up to the first match, so that each one is disposed.
            using (p)
                try { return p.MainModule.FileName.StartsWith(Program.GameDir, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
        }) > 0;

        void Play()
        {
            // After a failure, PLAY becomes the retry button instead of launching the game.
            if (_retry) { _ = UpdateAsync(verifyAll: false); return; }
            if (!_canPlay) return;
            var exe = Path.Combine(Program.GameDir, "GalleonsWake.exe");
            try
            {
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Program.GameDir });
                Close();
            }
            catch (Exception e)
            {
                Status("The game couldn't start (" + e.Message + "). Try SETTINGS, then Check game files.");
            }
        }

        void ShowSettings()
        {
            // Dividing by 0.85 cancels the baseline scale factor, so at 96 DPI the font is 10 pt.
            var menu = new ContextMenuStrip { Font = new Font("Segoe UI", 10f * _s / 0.85f) };
            // A new menu and font are made on each click, so both are disposed once the menu has
            // closed; later, because an item's click handler can still run after the close.
            menu.Closed += (_, _) => BeginInvoke(new Action(() => { menu.Dispose(); menu.Font.Dispose(); }));
            menu.Items.Add("Check game files", null, (_, _) => _ = UpdateAsync(verifyAll: true)).Enabled = !_busy;
            menu.Items.Add("Open game folder", null, (_, _) =>
            {
                Directory.CreateDirectory(Program.GameDir);
                Process.Start("explorer.exe", "\"" + Program.GameDir + "\"");
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripLabel($"Game {(_version.Length > 0 ? _version : "not installed")} · launcher {Program.Version}")
            { ForeColor = Color.Gray });
            var r = Scaled(SettingsArt);
            menu.Show(this, new Point(r.Left, r.Top), ToolStripDropDownDirection.AboveRight);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The cast to Rectangle? makes FirstOrDefault return null when nothing is hit, instead
            // of an empty rectangle.
            var hover = new[] { PlayArt, SettingsArt, QuitArt }.Select(Scaled).Cast<Rectangle?>().FirstOrDefault(r => r.Value.Contains(e.Location));
            if (hover != _hover) { _hover = hover; Cursor = hover == null ? Cursors.Default : Cursors.Hand; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = null; Invalidate(); }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            if (Scaled(PlayArt).Contains(e.Location)) Play();
            else if (Scaled(SettingsArt).Contains(e.Location)) ShowSettings();
            else if (Scaled(QuitArt).Contains(e.Location)) Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.DrawImage(_art, 0, 0, ClientSize.Width, ClientSize.Height);

            var play = Scaled(PlayArt);
            if (!_canPlay && !_retry) using (var dim = new SolidBrush(Color.FromArgb(150, 7, 14, 26))) g.FillRectangle(dim, play);
            // The play button only glows when it does something, that is, when the game is ready
            // or a retry is possible.
            if (_hover is Rectangle r && (r != play || _canPlay || _retry))
                using (var glow = new SolidBrush(Color.FromArgb(45, 255, 214, 120))) g.FillRectangle(glow, r);

            // Status, in the water below the ship.
            using var font = new Font("Segoe UI Semibold", 18f * _s, FontStyle.Bold, GraphicsUnit.Pixel);
            var status = new RectangleF(0, 596 * _s, ClientSize.Width, 30 * _s);
            var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter };
            using (var shade = new SolidBrush(Color.FromArgb(220, 0, 0, 0)))
                g.DrawString(_status, font, shade, new RectangleF(status.X + 1.5f * _s, status.Y + 1.5f * _s, status.Width, status.Height), format);
            using (var brush = new SolidBrush(Color.FromArgb(255, 241, 207)))
                g.DrawString(_status, font, brush, status, format);

            // A thin gold bar under the text, while there's something to download.
            if (_progress is double p)
            {
                var bar = new RectangleF(ClientSize.Width / 2f - 230 * _s, 628 * _s, 460 * _s, 7 * _s);
                using (var track = new SolidBrush(Color.FromArgb(170, 0, 0, 0))) g.FillRectangle(track, bar);
                using var fill = new System.Drawing.Drawing2D.LinearGradientBrush(bar, Color.FromArgb(255, 211, 74), Color.FromArgb(201, 138, 20), System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                // The fill is clamped to the 0–1 range so a progress overshoot never draws past
                // the track.
                g.FillRectangle(fill, bar.X, bar.Y, (float)(bar.Width * Math.Max(0, Math.Min(1, p))), bar.Height);
            }
        }
    }
}
