/*
 * Runs the three-screen installer: choosing a folder, extraction with live progress, then a
 * completion screen. The constructor loads the embedded pack index, notes the folder the EXE runs
 * from and decides whether parts must be downloaded. ApplyLang and RefreshPath then fill every
 * text from the current language. Install_Click checks the target, starts a 200 ms DispatcherTimer
 * whose Tick reads counters from the Extractor and, when downloading, from WebParts, and awaits
 * Extractor.Run on a pool thread. Pause, cancel and closing act on the shared Extractor and
 * CancellationTokenSource, and the result of the run picks the next screen.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace GarbeTro
{
    public partial class MainWindow : Window
    {
        readonly PackIndex _ix;
        readonly string _srcDir;
        string _dst;
        Extractor _ex;
        CancellationTokenSource _cts;
        DispatcherTimer _timer;
        /// <summary>
        /// _running is set only while a run is in progress, and OnClosing and Cancel_Click check
        /// it. _createdDir records whether the target folder was absent before the install, so
        /// cancelling may delete it. _closeAfterRun is set when the user confirms exit during a
        /// run, so Install_Click closes the window after its cleanup.
        /// </summary>
        bool _running, _finished, _createdDir, _closeAfterRun;
        /// <summary>
        /// True when at least one part beside the EXE is missing or wrong, so parts come from
        /// mirrors; it changes the space estimate and the progress text.
        /// </summary>
        bool _web;
        WebParts _wp;
        /// <summary>
        /// Speed sampling state: the byte count and time at the last sample, the smoothed MB/s, and
        /// whether the last tick measured download or extraction bytes.
        /// </summary>
        long _lastBytes; DateTime _lastT;
        double _speed;
        bool _lastDl;

        public MainWindow()
        {
            InitializeComponent();
            _ix = PackIndex.LoadEmbedded();
            _srcDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            _dst = Sys.DefaultInstallDir();
            // Sets only the opening texts; Install_Click checks the parts again, because files may
            // change in the meantime.
            _web = _ix.CheckParts(_srcDir).Count > 0;
            // Puts an en space between the letters of the title.
            tBrand.Text = string.Join("\u2002", "LASTCHAOS".ToCharArray());
            ApplyLang();
            RefreshPath();
        }

        // ------------------------------------------------- localised strings
        void ApplyLang()
        {
            // Rewrites every visible string from L's current language. It runs at startup and
            // after each language menu choice, so any newly localised control must be added here.
            tSub.Text = L.S("sub");
            tGroup.Text = L.S("group"); tPage.Text = L.S("page"); tWeb.Text = L.S("web");
            tLang.Text = L.Short[L.Cur];

            tDesc.Text = L.S("desc");
            tLoc.Text = L.S("loc");
            bChange.Content = L.S("change");
            cDesk.Content = L.S("cbDesk");
            cStart.Content = L.S("cbStart");
            bInstall.Content = L.S("install");
            rFoot1.Text = L.F("foot1", Cfg.Version);
            rFoot2.Text = L.S("foot2");

            tInstalling.Text = L.S("installing");
            tSpeedL.Text = L.S("speed"); tEtaL.Text = L.S("eta");
            // The pause button text follows the extractor's state, so switching language mid-run
            // keeps "resume" while paused.
            bPause.Content = (_ex != null && _ex.Paused) ? L.S("resume") : L.S("pause");
            bCancel.Content = L.S("cancel");

            tDone.Text = L.S("done");
            tDLoc.Text = L.S("dLoc"); tDSize.Text = L.S("dSize"); tDShort.Text = L.S("dShort");
            tDoneNote.Text = L.S("doneNote");
            bPlay.Content = L.S("play"); bOpenDir.Content = L.S("openDir");

            tExisting.Text = L.S("existing");
            // RefreshPath runs again because its need and free texts are localised too.
            RefreshPath();
        }

        void RefreshPath()
        {
            // Returns early if the named controls do not exist yet.
            if (tPath == null) return;
            tPath.Text = _dst;
            tPath.ToolTip = _dst;
            long need = NeedBytes();
            // When downloading, shows both the unpacked total and the summed part sizes to fetch.
            tNeed.Text = _web ? L.F("needNet2", Sys.Gb(_ix.TotalRaw), Sys.Gb(_ix.PartSizes.Sum()))
                              : L.F("need", Sys.Gb(_ix.TotalRaw));
            long free = Sys.FreeBytes(_dst);
            tFree.Text = free >= 0 ? L.F("free", Sys.Gb(free)) : "";
            // Free space turns the accent colour when it is below the need plus a 300 MiB margin
            // (300L << 20 = 314,572,800 bytes). A negative free value means unknown, which gives
            // an empty text and the muted colour.
            tFree.Foreground = (free >= 0 && free < need + (300L << 20))
                ? (Brush)FindResource("Acc") : (Brush)FindResource("Mut");
            tExisting.Visibility = Sys.HasGame(_dst) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Unpacked total plus Cfg.TempBytes (4,404,019,200 bytes) when downloading; the same
        /// figure feeds the colour warning in RefreshPath and the space check in Install_Click.
        /// </summary>
        long NeedBytes() => _ix.TotalRaw + (_web ? Cfg.TempBytes : 0);

        // ------------------------------------------------ step visibility
        void Show(int step)
        {
            // Exactly one panel is visible for 1, 2 or 3; any other value hides all three.
            pStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            pStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            pStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        void Msg(string text, MessageBoxImage icon = MessageBoxImage.Warning)
        {
            MessageBox.Show(this, text, Title, MessageBoxButton.OK, icon);
        }

        // ------------------------------------------------------- chrome
        void Title_Drag(object s, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) try { DragMove(); } catch { } }
        void Min_Click(object s, RoutedEventArgs e) { WindowState = WindowState.Minimized; }
        void Close_Click(object s, RoutedEventArgs e) { Close(); }

        void Web_Click(object s, RoutedEventArgs e) { Sys.Open("https://portal.example/"); }
        void Page_Click(object s, RoutedEventArgs e)
        { Sys.Open("https://portal.example/"); }
        void Group_Click(object s, RoutedEventArgs e)
        { Sys.Open("https://portal.example/"); }
        void Terms_Click(object s, RoutedEventArgs e) { Sys.Open("https://portal.example/"); }

        void Lang_Click(object s, RoutedEventArgs e)
        {
            // Builds a new menu on each click, placed below the language button, with the current
            // language checked.
            var m = new System.Windows.Controls.ContextMenu { PlacementTarget = bLang, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            for (int i = 0; i < L.Codes.Length; i++)
            {
                // Copies the loop index so each handler captures its own value instead of the
                // final i.
                int k = i;
                var mi = new System.Windows.Controls.MenuItem { Header = L.Names[i], IsCheckable = true, IsChecked = i == L.Cur, FontFamily = FontFamily };
                mi.Click += (a, b) => { L.Cur = k; ApplyLang(); };
                m.Items.Add(mi);
            }
            m.IsOpen = true;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing during a run needs confirmation. On yes, the pause is cleared and the token
            // cancelled, so the awaiting Install_Click goes down its cancellation path; the window
            // stays open until that cleanup has run, and Install_Click then closes it.
            if (_running)
            {
                if (MessageBox.Show(this, L.S("mExitQ"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                { e.Cancel = true; return; }
                _ex.Paused = false; _cts.Cancel();
                if (_running) { _closeAfterRun = true; e.Cancel = true; return; }
            }
            base.OnClosing(e);
        }

        // ---------------------------------------------------- step 1
        void Change_Click(object s, RoutedEventArgs e)
        {
            // An empty or null result leaves the target unchanged.
            string sel = FolderPicker.Pick(new WindowInteropHelper(this).Handle, L.S("pick"), _dst);
            if (string.IsNullOrEmpty(sel)) return;
            _dst = Sys.Normalize(sel);
            RefreshPath();
        }

        async void Install_Click(object s, RoutedEventArgs e)
        {
            // Copies the target so the whole run works on one path.
            string dst = _dst;

            if (Sys.IsSystemPath(dst)) { Msg(L.S("mBadPath")); return; }

            // Parts next to the EXE mean "no download". Missing ones are fetched
            // from the mirrors; without mirrors the install stops here.
            var missing = _ix.CheckParts(_srcDir);
            _web = missing.Count > 0;
            if (_web && Cfg.Mirrors.Length == 0)
            { Msg(L.F("mParts", string.Join("\n", missing))); return; }

            // A negative (unknown) free value skips the check; otherwise the need plus the 300 MiB
            // margin must fit.
            long free = Sys.FreeBytes(dst);
            if (free >= 0 && free < NeedBytes() + (300L << 20))
            { Msg(L.F("mSpace", Sys.Gb(NeedBytes()), Sys.Gb(free))); return; }
            if (Sys.GameRunning(dst)) { Msg(L.S("mRunning")); return; }

            // Recorded before anything is written, so cleanup after a cancel deletes only a folder
            // this run created.
            _createdDir = !Directory.Exists(dst);
            // Verify writability now so the user learns about it up front instead
            // of through a failed install halfway through.
            if (!Sys.CanWrite(dst)) { Msg(L.S("mNoAccess")); return; }
            // The checkbox values are read before the screen switches and are passed to Sys.Finish
            // at the end.
            bool desk = cDesk.IsChecked == true, start = cStart.IsChecked == true;

            Show(2);
            tFile.Text = L.S("check");
            _ex = new Extractor();

            _cts = new CancellationTokenSource();
            _running = true;
            // Speed must be measured over whichever stream is the bottleneck,
            // otherwise it swings wildly when the slower byte total crosses the
            // other.
            _lastBytes = 0; _lastT = DateTime.UtcNow; _speed = 0;
            // Ticks run on the UI thread every 200 ms, but Tick recalculates speed only after at
            // least 0.5 s.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _timer.Tick += (a, b) => Tick();
            _timer.Start();

            Exception err = null;
            var ct = _cts.Token;
            // Downloads are staged in a _garbetro folder inside the target. It is removed after
            // success and, for a target that already existed, after a cancel.
            string tmp = Path.Combine(dst, "_garbetro");
            var skip = new HashSet<int>();
            _wp = null;
            try
            {
                IPartSource src;
                if (_web)
                {
                    // Part numbers finished in an earlier run are loaded from staging and given to
                    // both WebParts and Run as the skip set.
                    skip = WebParts.LoadDone(_ix, tmp);
                    // WebParts receives the extractor's RunEvent, and Start is called before
                    // extraction begins.
                    _wp = new WebParts(_ix, _srcDir, tmp, Cfg.Mirrors, _ex.RunEvent, skip);
                    _wp.Start(ct);
                    tFile.Text = L.S("connecting");
                    src = _wp;
                }
                else src = new LocalParts(_ix, _srcDir);

                // Extraction runs on a pool thread; the await resumes on the UI thread, so the
                // code after it may touch controls.
                await Task.Run(() => _ex.Run(_ix, src, dst, ct, skip));
            }
            catch (Exception ex) { err = ex; }

            // A final Tick after the timer stops shows the end counters.
            _timer.Stop();
            Tick();
            _running = false;

            // A cancel is detected by the exception type or by the token, because Run may end
            // normally or with another exception after cancellation.
            if (err is OperationCanceledException || ct.IsCancellationRequested)
            {
                // Leave the directory exactly as it was before we started.
                CleanupAfterCancel(dst);
                if (!_createdDir) { try { Directory.Delete(tmp, true); } catch { } }
                if (_closeAfterRun) { Close(); return; }
                if (!IsLoaded) return;
                Show(1);            // back to the start screen, not "done"
                RefreshPath();
                return;
            }
            if (err != null)
            {
                // Messages are chosen in this order: network failure; a corrupt part while
                // downloading, which also wipes staging; a named corrupt local part; access
                // denied; an IOException with under 64 MiB left, reported as no space; otherwise
                // the message text, unwrapping TargetInvocationException.
                var corrupt = err as CorruptPartException;
                if (err is NetException) Msg(L.S("mNet"), MessageBoxImage.Error);
                else if (corrupt != null && _web)
                {
                    // Leftover from an older broken round: redownload, don't blame the source.
                    try { Directory.Delete(tmp, true); } catch { }
                    Msg(L.S("mNet"), MessageBoxImage.Error);
                }
                else if (corrupt != null) Msg(L.F("mCorrupt", corrupt.PartName), MessageBoxImage.Error);
                else if (err is UnauthorizedAccessException) Msg(L.S("mNoAccess"), MessageBoxImage.Error);
                else if (err is IOException && free >= 0 && Sys.FreeBytes(dst) < (64L << 20))
                    Msg(L.F("mSpace", Sys.Gb(_ix.TotalRaw), Sys.Gb(Sys.FreeBytes(dst))), MessageBoxImage.Error);
                else Msg(L.F("mError", (err is TargetInvocationException && err.InnerException != null ? err.InnerException : err).Message), MessageBoxImage.Error);
                Show(1);
                RefreshPath();
                return;
            }

            // Staged downloads are not needed after a successful run; a failed delete is ignored.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { }

            tFile.Text = L.S("finish");
            // Errors while finishing are ignored; the desktop shortcut is then judged only by
            // whether its file exists.
            try { await Task.Run(() => Sys.Finish(dst, _ix, desk, start)); } catch { }

            bool dskOk = desk && File.Exists(Sys.DesktopLnk());
            _finished = true;
            tVLoc.Text = dst; tVLoc.ToolTip = dst;
            tVSize.Text = Sys.Gb(_ix.TotalRaw);
            tVShort.Text = dskOk ? L.S("shortYes") : L.S("shortNo");
            Show(3);
        }

        void CleanupAfterCancel(string dst)
        {
            // A target that already existed is left alone here; Install_Click removes only its
            // staging folder.
            if (!_createdDir) return;
            try { Directory.Delete(dst, true); } catch { }   // only if we created it
        }

        // ---------------------------------------------------- step 2
        void Tick()
        {
            // Returns before the first install. DoneBytes is read with Interlocked.Read because
            // the worker thread updates this 64-bit counter.
            if (_ex == null) return;
            long done = Interlocked.Read(ref _ex.DoneBytes);
            // Percent is extracted bytes over the unpacked total, and a zero total gives 0.
            // Example: 13,000,000,000 of 20,000,000,000 bytes gives 65%, floored for display.
            double pct = _ix.TotalRaw > 0 ? done * 100.0 / _ix.TotalRaw : 0;
            tPct.Text = ((int)Math.Floor(pct)) + "%";

            // While downloading, the headline is the network, because that is
            // what the user is waiting on.
            bool dl = _wp != null && !_wp.AllDownloaded && _wp.TotalBytes > 0;
            long dlDone = _wp != null ? _wp.DownloadedBytes : 0;
            // Once a download is set up, the line shows downloaded over download size even after
            // downloading ends; otherwise it shows extracted over unpacked total, in units of
            // 1,073,741,824 bytes.
            if (_wp != null && _wp.TotalBytes > 0)
                tGb.Text = L.F("dl", (dlDone / 1073741824.0).ToString("0.00"),
                    (_wp.TotalBytes / 1073741824.0).ToString("0.00") + " GB");
            else
                tGb.Text = (done / 1073741824.0).ToString("0.00") + " / " + (_ix.TotalRaw / 1073741824.0).ToString("0.00") + " GB";

            // Bar widths are fractions of the track's actual width; the files bar reuses the same
            // width.
            double trackW = ((FrameworkElement)barTotal.Parent).ActualWidth;
            barTotal.Width = Math.Max(0, trackW * pct / 100.0);

            int df = _ex.DoneFiles;
            tCount.Text = L.F("files", df, _ix.Files.Count);
            // Max(1, ...) stops an empty file list from dividing by zero.
            barFiles.Width = Math.Max(0, trackW * df / Math.Max(1, _ix.Files.Count));

            if (!string.IsNullOrEmpty(_ex.Current)) tFile.Text = _ex.Current;

            // Speed and ETA follow downloaded bytes while downloading, and extracted bytes
            // otherwise.
            long spdBytes = dl ? dlDone : done;
            long etaTotal = dl ? _wp.TotalBytes : _ix.TotalRaw;

            // When the counter switches, the baseline moves to the new counter and smoothing
            // restarts, so the jump between two unrelated totals is never shown as speed.
            if (dl != _lastDl) { _lastDl = dl; _lastBytes = spdBytes; _speed = 0; }

            var now = DateTime.UtcNow;
            double secs = (now - _lastT).TotalSeconds;
            if (secs >= 0.5)
            {
                // Each sample is MB/s over the elapsed time, blended as 80% old and 20% new; the
                // first sample after a reset is taken as it is. Example: smoothed 10 and sample 20
                // give 12.
                double cur = (spdBytes - _lastBytes) / 1048576.0 / secs;
                _speed = _speed <= 0 ? cur : _speed * 0.8 + cur * 0.2;
                _lastBytes = spdBytes; _lastT = now;

                // While paused, speed shows 0 and the ETA keeps its last text; the baseline still
                // moves forward.
                if (_ex.Paused) { tSpeed.Text = "0 MB/s"; return; }
                // Below 0.1 MB/s the previous speed and ETA stay. The ETA is remaining MB over
                // smoothed speed: 600 MB at 10 MB/s gives 60 s, shown as 1 minute and 0 seconds.
                if (_speed > 0.1)
                {
                    tSpeed.Text = _speed.ToString("0") + " MB/s";
                    double eta = (etaTotal - spdBytes) / 1048576.0 / _speed;
                    tEta.Text = L.F("etaFmt", (int)(eta / 60), (int)(eta % 60));
                }
            }
        }

        void Pause_Click(object s, RoutedEventArgs e)
        {
            // Only flips the extractor's flag; Tick shows 0 MB/s while it is set.
            if (_ex == null) return;
            _ex.Paused = !_ex.Paused;
            bPause.Content = _ex.Paused ? L.S("resume") : L.S("pause");
        }

        void Cancel_Click(object s, RoutedEventArgs e)
        {
            // Ignored when no run is active. After confirmation it unpauses and then cancels, and
            // Install_Click does the cleanup when Run ends.
            if (!_running) return;
            if (MessageBox.Show(this, L.S("mCancelQ"), Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _ex.Paused = false;
            _cts.Cancel();
        }

        // ---------------------------------------------------- step 3
        void Play_Click(object s, RoutedEventArgs e)
        {
            // Starts the game executable with the install folder as its working directory; the
            // installer closes only if the start succeeds.
            string exe = Path.Combine(_dst, Cfg.LauncherExe);
            try
            {
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _dst, UseShellExecute = true });
            }
            catch (Exception ex) { Msg(L.F("mError", ex.Message), MessageBoxImage.Error); return; }
            Close();
        }

        void OpenDir_Click(object s, RoutedEventArgs e) { Sys.Open(_dst); }

        // ------------------------------------------------ dev preview
        public void DevShot(string png, int step)
        {
            // Fills the chosen screen with fixed sample figures and renders it to a PNG file.
            ApplyLang();
            Show(step);
            if (step == 2)
            {
                tPct.Text = "62%";
                tGb.Text = _web ? L.F("dl", "9.05", "14.57 GB")
                                : "12.96 / 20.91 GB";
                tCount.Text = L.F("files", 61234, _ix.Files.Count);
                tFile.Text = @"Data\World\Juno\Juno.wld";
                tSpeed.Text = _web ? "11 MB/s" : "231 MB/s";
                tEta.Text = _web ? L.F("etaFmt", 8, 24) : L.F("etaFmt", 0, 35);
                bPause.Content = L.S("pause");
            }
            if (step == 3)
            {
                tVLoc.Text = _dst;
                tVSize.Text = Sys.Gb(_ix.TotalRaw);
                tVShort.Text = L.S("shortYes");
            }

            // Mirror the window chrome into a layout-complete snapshot.
            var fe = (FrameworkElement)Content;
            // The content moves into a Border that copies the window's frame and background, so
            // the image includes the frame. Content is cleared first because an element can have
            // only one parent. Measure and Arrange at window size complete the layout before
            // rendering.
            var host = new System.Windows.Controls.Border
            {
                BorderBrush = BorderBrush, BorderThickness = BorderThickness,
                Background = Background, Width = Width, Height = Height,
            };
            Content = null;
            host.Child = fe;
            host.Measure(new Size(Width, Height));
            host.Arrange(new Rect(0, 0, Width, Height));
            host.UpdateLayout();

            // Bar widths depend on the track's ActualWidth, which exists only after that layout
            // pass, so a second UpdateLayout follows.
            if (step == 2)
            {
                // Set the bar fills for the preview state.
                double tw = ((FrameworkElement)barTotal.Parent).ActualWidth;
                barTotal.Width = tw * 0.62;
                barFiles.Width = tw * 61234d / _ix.Files.Count;
                host.UpdateLayout();
            }
            // At 96 DPI one unit is one pixel, so the PNG is Width by Height pixels.
            var rt = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Width, (int)Height, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            rt.Render(host);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rt));
            using (var f = File.Create(png)) enc.Save(f);
        }
    }
}
