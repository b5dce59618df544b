/*
 * Extracts packed files: the calling thread reads each compressed blob in part-then-offset order
 * and queues it, while two to six worker threads inflate, CRC-check and write the files. A shared
 * lock guards the queue, a byte budget and the reader-done flag. The first error is stored and
 * rethrown after all threads end. The part source is told when a part has been fully read and when
 * all its files are written. A ManualResetEventSlim pauses both sides.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GarbeTro
{
    /// <summary>
    /// Hands the extractor the path of each part (LocalParts beside the EXE, WebParts from the
    /// mirrors): WaitPart blocks until part p is ready, PartRead and PartExtracted tell when its
    /// blobs are all read and all its files written.
    /// </summary>
    public interface IPartSource
    {
        string WaitPart(int p, CancellationToken ct);
        void PartRead(int p);
        void PartExtracted(int p);
    }

    public sealed class Extractor
    {
        /// <summary>
        /// 192 MiB cap on compressed bytes waiting in the queue, which bounds memory while workers
        /// lag behind.
        /// </summary>
        const long BudgetMax = 192L << 20;
        public long DoneBytes;
        public int DoneFiles;
        int[] _left; long _budget; bool _readerDone;
        IPartSource _src;
        public volatile string Current = "";
        public volatile Exception Error;
        readonly ManualResetEventSlim _run = new ManualResetEventSlim(true);
        public bool Paused { get => !_run.IsSet; set { if (value) _run.Reset(); else _run.Set(); } }
        public ManualResetEventSlim RunEvent { get { return _run; } }

        public void Run(PackIndex ix, string srcDir, string dstDir, CancellationToken ct)
        {
            Run(ix, new LocalParts(ix, srcDir), dstDir, ct, new HashSet<int>());
        }

        public void Run(PackIndex ix, IPartSource src, string dstDir, CancellationToken ct, HashSet<int> skip)
        {
            // Parts are numbered from 1 (names are read at Part - 1), so the array has one extra
            // slot. Files in skipped parts count as done at once, and the other files are counted
            // per part to detect when a part finishes.
            _src = src; _left = new int[ix.PartNames.Count + 1];
            foreach (var f in ix.Files) if (skip.Contains(f.Part)) { DoneBytes += f.Size; DoneFiles++; } else _left[f.Part]++;
            Directory.CreateDirectory(dstDir);
            foreach (var d in ix.Dirs)
            {
                string full = Under(dstDir, d);
                if (full == null) throw new InvalidDataException(d);
                Directory.CreateDirectory(full);
            }

            // The worker count is processors minus one, clamped to 2..6: 8 cores give 6 workers, 2
            // cores give 2.
            int nw = Math.Max(2, Math.Min(6, Environment.ProcessorCount - 1));
            var workers = new List<Thread>();
            for (int i = 0; i < nw; i++) { var t = new Thread(() => Worker(ix, dstDir, ct)) { IsBackground = true, Name = "zb-inflate" }; t.Start(); workers.Add(t); }
            try { Reader(ix, skip, ct); }
            catch (Exception ex) { if (Error == null && !(ex is OperationCanceledException)) Error = ex; }
            // Setting the done flag and pulsing under the lock wakes workers waiting on an empty
            // queue, so they can exit once it drains.
            lock (_lock) { _readerDone = true; Monitor.PulseAll(_lock); }
            foreach (var t in workers) t.Join();
            if (Error != null) throw Error;
            ct.ThrowIfCancellationRequested();
        }

        void Reader(PackIndex ix, HashSet<int> skip, CancellationToken ct)
        {
            var list = ix.Files.Where(f => !skip.Contains(f.Part)).OrderBy(f => f.Part).ThenBy(f => f.Offset).ToList();
            FileStream pk = null; int pkPart = 0; bool readAll = false;
            try
            {
            foreach (var f in list)
            {
                // Pausing blocks here. A worker error stops reading early.
                _run.Wait(ct); if (Error != null) return;
                if (f.Part != pkPart)
                {
                    // A part is reported as read only after its stream is closed and reading moves
                    // on to the next part.
                    if (pk != null) { pk.Dispose(); pk = null; _src.PartRead(pkPart); }
                    pk = new FileStream(_src.WaitPart(f.Part, ct), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 1 << 20, FileOptions.SequentialScan);
                    pkPart = f.Part;
                }
                var blob = new byte[f.CSize];
                pk.Position = f.Offset;
                int off = 0; while (off < blob.Length) { int k = pk.Read(blob, off, blob.Length - off); if (k <= 0) throw new CorruptPartException(ix.PartNames[f.Part - 1], f.Path); off += k; }

                // Waits while adding this blob would pass the cap, but only if something is
                // queued, so a single blob larger than the cap still gets through instead of
                // deadlocking. The 200 ms timeout rechecks for errors and cancellation.
                lock (_lock)
                {
                    while (_budget > 0 && _budget + blob.Length > BudgetMax && Error == null && !ct.IsCancellationRequested) Monitor.Wait(_lock, 200);
                    ct.ThrowIfCancellationRequested();
                    _budget += blob.Length; _q.Enqueue(new Item { F = f, Blob = blob }); Monitor.Pulse(_lock);
                }
            }
            readAll = true; // an exception above leaves the last part unreported
            }
            finally { if (pk != null) { pk.Dispose(); if (readAll && Error == null && !ct.IsCancellationRequested) _src.PartRead(pkPart); } }
        }

        static string Under(string baseDir, string rel)
        {
            string b = Path.GetFullPath(baseDir).TrimEnd('\\') + "\\";
            string p = Path.GetFullPath(Path.Combine(b, rel));
            // The second test also accepts the base folder itself, e.g. a "." directory entry.
            if (p.StartsWith(b, StringComparison.OrdinalIgnoreCase) || string.Equals(p + "\\", b, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        class Item { public PackFile F; public byte[] Blob; }
        readonly object _lock = new object();
        readonly Queue<Item> _q = new Queue<Item>();

        void Worker(PackIndex ix, string dstDir, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    Item it;
                    // Timed waits let workers notice errors and cancellation even without a pulse.
                    lock (_lock)
                    {
                        while (_q.Count == 0 && !_readerDone && Error == null && !ct.IsCancellationRequested) Monitor.Wait(_lock, 200);
                        if (Error != null || ct.IsCancellationRequested) return;
                        if (_q.Count == 0) return;          // Reader done, queue drained
                        it = _q.Dequeue();
                        // Returning the bytes and pulsing lets a reader blocked on the budget
                        // continue.
                        _budget -= it.Blob.Length; Monitor.PulseAll(_lock);
                    }
                    // Pausing happens outside the lock, so a paused worker never blocks the others
                    // or the reader.
                    _run.Wait(ct);
                    var f = it.F;
                    Current = f.Path;
                    byte[] data;
                    if (f.Method == 1)
                    {
                        data = new byte[f.Size];
                        using (var ms = new MemoryStream(it.Blob))
                        using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                        {
                            // Method 1 is raw deflate. A stream that ends before Size bytes counts
                            // as corrupt.
                            int off = 0; while (off < data.Length) { int k = ds.Read(data, off, data.Length - off); if (k <= 0) break; off += k; }
                            if (off != data.Length) throw new CorruptPartException(ix.PartNames[f.Part - 1], f.Path);
                        }
                    }
                    else data = it.Blob;
                    if (Crc32.Compute(data, data.Length) != f.Crc) throw new CorruptPartException(ix.PartNames[f.Part - 1], f.Path);

                    var dst = Under(dstDir, f.Path);
                    if (dst == null) throw new CorruptPartException(ix.PartNames[f.Part - 1], f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst));
                    // Clearing read-only lets WriteAllBytes overwrite files from an earlier
                    // install.
                    if (File.Exists(dst)) { var a = File.GetAttributes(dst); if ((a & FileAttributes.ReadOnly) != 0) File.SetAttributes(dst, a & ~FileAttributes.ReadOnly); }
                    File.WriteAllBytes(dst, data);
                    try { File.SetLastWriteTimeUtc(dst, DateTime.FromFileTimeUtc(f.MTime)); } catch { }
                    Interlocked.Add(ref DoneBytes, f.Size);
                    Interlocked.Increment(ref DoneFiles);
                    // The worker that writes a part's last file reports the whole part as
                    // extracted.
                    if (Interlocked.Decrement(ref _left[f.Part]) == 0) _src.PartExtracted(f.Part);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (Error == null) Error = ex; lock (_lock) { Monitor.PulseAll(_lock); } }
        }
    }
}
