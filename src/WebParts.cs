/*
 * Downloads the numbered parts of a pack ahead of an extracting reader and hands their file paths
 * to it. The constructor sorts each part into one of three kinds: already extracted, present
 * beside the executable, or already valid in the temp folder. Only the remaining parts count
 * toward TotalBytes. After Start, two background threads each claim the next undispatched part
 * that lies within Ahead parts of the reader, fetch it with resumable ranged HTTP across mirrors,
 * and mark it ready. The reader calls WaitPart, PartRead and PartExtracted for each part; one lock
 * guards all shared state, and waiters wake on Monitor pulses or 300 ms timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace GarbeTro
{
    /// <summary>
    /// Download throws this once network retries or bad-data passes pass their limit; the message
    /// is the failing URL or the part name.
    /// </summary>
    public sealed class NetException : Exception
    {
        public NetException(string m, Exception inner) : base(m, inner) { }
    }

    // Поставщик частей цепочки: фоновые потоки качают части впереди читателя с зазором,
    // готовые части лежат во временной папке и удаляются как только извлечены.
    public sealed class WebParts : IPartSource
    {
        readonly PackIndex _ix;
        readonly string _exeDir, _tmp, _set8;
        readonly string[] _mirrors;
        readonly ManualResetEventSlim _run;
        readonly object _lock = new object();
        readonly int[] _state; // 0 нет, 1 качается, 2 готово, 3 ошибка
        readonly string[] _path;
        readonly bool[] _temp;
        /// <summary>
        /// Bytes of the in-progress download for each part, read by DownloadedBytes only while the
        /// part's state is 1.
        /// </summary>
        readonly long[] _got;
        Exception _err;
        const int Ahead = 2; // сколько частей качать впереди читателя

        public long TotalBytes;    // всего скачать (части, которых нет рядом)
        public long DoneBaseBytes; // уже скачано полностью
        public bool AllDownloaded;

        /// <summary>
        /// Adds the partial counts of parts still downloading to the completed total; for example
        /// 100 MB done plus 3 MB and 5 MB in flight reports 108 MB.
        /// </summary>
        public long DownloadedBytes
        {
            get
            {
                lock (_lock)
                {
                    long v = DoneBaseBytes;
                    for (int p = 1; p < _got.Length; p++)
                        if (_state[p] == 1) v += _got[p];
                    return v;
                }
            }
        }

        /// <summary>
        /// _consumer is the lowest part the reader still needs and anchors the download window;
        /// _next is the shared scan cursor for parts not yet dispatched.
        /// </summary>
        int _consumer = 1, _next = 1;
        readonly HashSet<int> _skip;

        public WebParts(PackIndex ix, string exeDir, string tmpDir, string[] mirrors, ManualResetEventSlim run,
            HashSet<int> skip)
        {
            _ix = ix; _exeDir = exeDir; _tmp = tmpDir; _mirrors = mirrors; _run = run; _skip = skip;
            // The first 8 lowercase hex characters of SetId, used as a path segment in mirror
            // URLs.
            _set8 = BitConverter.ToString(ix.SetId).Replace("-", "").ToLowerInvariant().Substring(0, 8);
            int n = ix.PartNames.Count;
            // Arrays are sized n+1 so part numbers 1..n index them directly; slot 0 is unused,
            // which is why loops start at 1 and use Skip(1).
            _state = new int[n + 1]; _path = new string[n + 1]; _temp = new bool[n + 1]; _got = new long[n + 1];
            Directory.CreateDirectory(_tmp);
            // Names in the set returned by CheckParts are the ones to fetch; any other part is
            // read from exeDir.
            var local = new HashSet<string>(ix.CheckParts(exeDir));
            for (int p = 1; p <= n; p++)
            {
                // A skipped part is marked ready with a null path, so WaitPart returns null for
                // it.
                if (_skip.Contains(p)) { _state[p] = 2; continue; } // часть уже извлечена: не качаем
                string nm = ix.PartNames[p - 1];
                if (!local.Contains(nm)) { _state[p] = 2; _path[p] = Path.Combine(exeDir, nm); continue; }
                string tp = Path.Combine(_tmp, nm);
                // A leftover temp copy is reused only if its size and header both match; otherwise
                // the part is added to TotalBytes and downloaded again.
                if (File.Exists(tp) && new FileInfo(tp).Length == ix.PartSizes[p - 1] && HeaderOk(tp, p))
                { _state[p] = 2; _path[p] = tp; _temp[p] = true; continue; }
                TotalBytes += ix.PartSizes[p - 1];
            }
        }

        /// <summary>
        /// Call this once after construction; until then nothing downloads, and WaitPart blocks on
        /// any part that still needs fetching.
        /// </summary>
        public void Start(CancellationToken ct)
        {
            _ct = ct;
            _threads = new Thread[2];
            for (int i = 0; i < _threads.Length; i++)
            {
                _threads[i] = new Thread(Loop) { IsBackground = true, Name = "zb-download" };
                _threads[i].Start();
            }
        }

        Thread[] _threads;
        CancellationToken _ct;

        /// <summary>
        /// Checks the first 32 bytes: the ASCII letters Z B P K at bytes 0–3, SetId at bytes 8–23,
        /// and the part number as a uint at byte 24. A short read or any IO error counts as a
        /// mismatch.
        /// </summary>
        bool HeaderOk(string file, int p)
        {
            try
            {
                using (var fs = new FileStream(file, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    byte[] h = new byte[32];
                    if (fs.Read(h, 0, 32) != 32) return false;
                    return h[0] == 'Z' && h[1] == 'B' && h[2] == 'P' && h[3] == 'K'
                        && h.Skip(8).Take(16).SequenceEqual(_ix.SetId) && BitConverter.ToUInt32(h, 24) == p;
                }
            }
            catch { return false; }
        }

        void Loop()
        {
            while (!_ct.IsCancellationRequested)
            {
                int p = 0;
                lock (_lock)
                {
                    while (!_ct.IsCancellationRequested && _err == null)
                    {
                        while (_next < _state.Length && _state[_next] != 0) _next++;
                        // Nothing is left to dispatch, so the thread exits. AllDownloaded becomes
                        // true only if no part is still missing or in flight.
                        if (_next >= _state.Length)
                        {
                            AllDownloaded = !_state.Skip(1).Any(s => s == 0 || s == 1);
                            return;
                        }
                        // The window limit: with _consumer at 3 and Ahead at 2, parts 3 and 4 may
                        // start but part 5 waits.
                        if (_next < _consumer + Ahead) { p = _next; _state[p] = 1; _next++; break; }
                        // The timeout rechecks cancellation even when no pulse arrives.
                        Monitor.Wait(_lock, 300);
                    }
                    // p stays 0 only when the loop ended through cancellation or a stored error.
                    if (p == 0) return;
                }
                try
                {
                    string path = Download(p);
                    lock (_lock)
                    {
                        _path[p] = path; _temp[p] = true; _state[p] = 2;
                        // The bytes now live in DoneBaseBytes, so _got is cleared to avoid
                        // counting them twice.
                        DoneBaseBytes += _ix.PartSizes[p - 1]; _got[p] = 0;
                        AllDownloaded = !_state.Skip(1).Any(s => s == 0 || s == 1);
                        Monitor.PulseAll(_lock);
                    }
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // Only the first error is kept. The pulse wakes WaitPart so it rethrows the
                    // error, and other workers stop dispatching because _err is set.
                    lock (_lock) { _state[p] = 3; if (_err == null) _err = ex; Monitor.PulseAll(_lock); }
                    return;
                }
            }
        }

        /// <summary>
        /// Writes to name.download and renames it to the final name only after the full size and
        /// header check out.
        /// </summary>
        string Download(int p)
        {
            string nm = _ix.PartNames[p - 1];
            long size = _ix.PartSizes[p - 1];
            string part = Path.Combine(_tmp, nm + ".download");
            string fin = Path.Combine(_tmp, nm);
            byte[] buf = new byte[256 * 1024];
            int attempt = 0, bad = 0; // bad: проход не дал новых байт, или скачано целиком, но размер или заголовок неверны
            for (;;)
            {
                _ct.ThrowIfCancellationRequested();
                // The pause gate: this blocks while the run event is reset.
                _run.Wait(_ct);
                long have = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A partial file larger than the part cannot be resumed, so it is discarded.
                if (have > size) { File.Delete(part); have = 0; }
                lock (_lock) _got[p] = have;
                long from = have; // длина до прохода: поток, не давший новых байт, считается как bad
                if (have < size)
                {
                    // The mirror is chosen by attempt modulo the mirror count, so each failure
                    // moves on to the next mirror.
                    string url = _mirrors[attempt % _mirrors.Length] + _set8 + "/" + nm;
                    try
                    {
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                        req.UserAgent = "LC-HARD-EP2-Setup/1.0";
                        req.AutomaticDecompression = DecompressionMethods.None;
                        if (have > 0) req.AddRange(have);
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        {
                            // The server ignored the range and sent the whole body, so have resets
                            // and FileMode.Create truncates the partial file.
                            if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                            using (var net = resp.GetResponseStream())
                            using (var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                                FileAccess.Write, FileShare.Read, 1 << 20))
                            {
                                int n;
                                while ((n = net.Read(buf, 0, buf.Length)) > 0)
                                {
                                    fs.Write(buf, 0, n);
                                    have += n;
                                    lock (_lock) _got[p] = have;
                                    if (_ct.IsCancellationRequested) throw new OperationCanceledException(_ct);
                                    if (!_run.IsSet) break; // пауза: обрыв, дальше ждём в начале цикла
                                    attempt = 0; // успешное чтение сбрасывает счётчик сетевых попыток, но не bad
                                }
                            }
                        }
                        // повторяем, если зеркало оборвало поток, но файл вырос; иначе ниже это bad
                        if (have > from || !_run.IsSet) continue;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // More than 8 failed network attempts in a row end the download.
                        if (++attempt > 8) throw new NetException(url, ex);
                        // Backoff in seconds: attempt 1 gives 4, attempt 2 gives 8, attempt 3
                        // gives 16, and attempt 4 onward is capped at 30. Sleeping in 100 ms steps
                        // keeps cancellation responsive.
                        int wait = Math.Min(30, 2 << Math.Min(attempt, 4));
                        for (int t = 0; t < wait * 10 && !_ct.IsCancellationRequested; t++) Thread.Sleep(100);
                        continue;
                    }
                }
                // Reached when the file is full, or when a pass added no bytes; a wrong length or
                // header deletes the file and counts as a bad pass.
                if (new FileInfo(part).Length != size || !HeaderOk(part, p))
                {
                    File.Delete(part);
                    attempt++; // следующая попытка идёт на следующее зеркало
                    if (++bad > 8) throw new NetException(nm + " (bad data)", null);
                    continue;
                }
                // File.Move fails if the target exists, so a stale final file is removed first.
                if (File.Exists(fin)) File.Delete(fin);
                File.Move(part, fin);
                return fin;
            }
        }

        /// <summary>
        /// Raising _consumer to p widens the download window before blocking. Any stored worker
        /// error is rethrown here, even if it came from a different part.
        /// </summary>
        public string WaitPart(int p, CancellationToken ct)
        {
            lock (_lock)
            {
                _consumer = Math.Max(_consumer, p);
                Monitor.PulseAll(_lock);
                while (_state[p] != 2)
                {
                    if (_err != null) throw _err;
                    ct.ThrowIfCancellationRequested();
                    Monitor.Wait(_lock, 300);
                }
                return _path[p];
            }
        }

        public void PartRead(int p)
        {
            // Moving the window past p lets the next part download while p is still being
            // extracted.
            lock (_lock) { _consumer = Math.Max(_consumer, p + 1); Monitor.PulseAll(_lock); }
        }

        // Часть целиком извлечена, только теперь можно её удалить: иначе при обрыве извлечения
        // удалённую на чтении часть пришлось бы качать заново
        public void PartExtracted(int p)
        {
            string path; bool temp;
            // Appends a "SETID p" line to done.txt so LoadDone can skip this part on a rerun. Only
            // temp copies are deleted; parts beside the executable are kept, and file errors are
            // ignored.
            lock (_lock) { path = _path[p]; temp = _temp[p]; }
            try { File.AppendAllText(Path.Combine(_tmp, "done.txt"),
                BitConverter.ToString(_ix.SetId).Replace("-", "") + " " + p + "\r\n"); } catch { }
            if (temp && path != null) { try { File.Delete(path); } catch { } }
        }

        /// <summary>
        /// Builds the skip set for the constructor from done.txt. It keeps only numbers from
        /// well-formed lines with this SetId, and a missing or unreadable log gives an empty set.
        /// </summary>
        public static HashSet<int> LoadDone(PackIndex ix, string tmpDir)
        {
            var res = new HashSet<int>();
            string log = Path.Combine(tmpDir, "done.txt");
            string set = BitConverter.ToString(ix.SetId).Replace("-", "");
            try
            {
                if (File.Exists(log))
                    foreach (string l in File.ReadAllLines(log))
                    {
                        var a = l.Split(' ');
                        int v; if (a.Length == 2 && a[0] == set && int.TryParse(a[1], out v)) res.Add(v);
                    }
            }
            catch { }
            return res;
        }
    }
}
