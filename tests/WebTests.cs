/*
 * Tests downloading missing parts from a local Mirror while Extractor consumes them. WebParts
 * takes the index, the EXE folder, a staging folder _garbetro under the destination, the mirror
 * list, Extractor.RunEvent and the set of parts already done. Start begins fetching, and Run then
 * extracts from that source. The cases cover resuming a partial .download with a Range request and
 * reusing a staged part and done.txt on a rerun. They also cover the NetException raised after
 * repeated bad or missing downloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarbeTro;
using Xunit;

namespace GarbeTro.Tests
{
    // WebParts and Extractor joined as MainWindow.Install_Click joins them, against a mirror on 127.0.0.1.
    public class WebTests
    {
        /// <summary>
        /// Lowercase hex of the first four SetId bytes; 0A 1B 2C 3D would give 0a1b2c3d. The mirror
        /// serves parts from a folder of that name.
        /// </summary>
        static string Set8 { get { return BitConverter.ToString(Pack.SetId).Replace("-", "").ToLowerInvariant().Substring(0, 8); } }

        static void Install(PackIndex ix, string exeDir, string dst, string mirror)
        {
            string tmp = Path.Combine(dst, "_garbetro");
            var ex = new Extractor();
            // The same skip set goes to both WebParts and Run, so parts recorded as done are
            // neither fetched nor extracted.
            var skip = WebParts.LoadDone(ix, tmp);
            var src = new WebParts(ix, exeDir, tmp, new[] { mirror }, ex.RunEvent, skip);
            src.Start(CancellationToken.None);
            ex.Run(ix, src, dst, CancellationToken.None, skip);
            // Run returning is not enough; every needed part must also have been downloaded.
            Assert.True(src.AllDownloaded);
        }

        [Fact]
        public void MissingPartIsDownloadedResumedAndExtracted()
        {
            string exe = Pack.NewDir(), web = Pack.NewDir(), dst = Pack.NewDir();
            var ix = Pack.Make(exe, 2, ("a.txt", "local part", 0, 1), ("b.txt", string.Concat(Enumerable.Repeat("downloaded part ", 50)), 1, 2));
            Directory.CreateDirectory(Path.Combine(web, Set8));
            string p2 = Path.Combine(exe, Pack.Name(2));
            File.Move(p2, Path.Combine(web, Set8, Pack.Name(2)));
            string tmp = Path.Combine(dst, "_garbetro");
            Directory.CreateDirectory(tmp);
            // A 40-byte partial download in staging, which must be continued rather than fetched
            // again.
            File.WriteAllBytes(Path.Combine(tmp, Pack.Name(2) + ".download"), File.ReadAllBytes(Path.Combine(web, Set8, Pack.Name(2))).Take(40).ToArray());
            using (var m = new Mirror(web))
            {
                Install(ix, exe, dst, m.Url);
                // Exactly one request, starting at byte 40: the partial file was resumed and no
                // full fetch happened.
                Assert.Equal(new[] { "bytes=40-" }, m.Ranges);
            }
            Assert.Equal("local part", File.ReadAllText(Pack.At(dst, "a.txt")));
            Assert.StartsWith("downloaded part downloaded", File.ReadAllText(Pack.At(dst, "b.txt")));
            // The downloaded part is gone from staging after extraction, while the local part 1 in
            // the EXE folder is left in place.
            Assert.False(File.Exists(Path.Combine(tmp, Pack.Name(2))));
            Assert.True(File.Exists(Path.Combine(exe, Pack.Name(1))));
            // After success both parts are recorded as done for this set.
            Assert.Equal(new[] { 1, 2 }, WebParts.LoadDone(ix, tmp).OrderBy(p => p));
        }

        // A second run after an interrupted one: done.txt skips part 1, and a finished download in staging is used as it is.
        [Fact]
        public void RerunSkipsDonePartsAndReusesStagedParts()
        {
            string exe = Pack.NewDir(), dst = Pack.NewDir(), tmp = Path.Combine(dst, "_garbetro");
            var ix = Pack.Make(exe, 2, ("a.txt", "first", 0, 1), ("b.txt", "second", 0, 2));
            Directory.CreateDirectory(tmp);
            File.Delete(Path.Combine(exe, Pack.Name(1)));
            File.Move(Path.Combine(exe, Pack.Name(2)), Path.Combine(tmp, Pack.Name(2)));
            // The first line carries this set's full hex SetId and marks part 1. The "0000" line
            // has another id, so part 2 is not taken as done, as the written b.txt shows.
            File.WriteAllText(Path.Combine(tmp, "done.txt"), BitConverter.ToString(Pack.SetId).Replace("-", "") + " 1\r\n0000 2\r\n");
            using (var m = new Mirror(Pack.NewDir()))
            {
                Install(ix, exe, dst, m.Url);
                // No requests at all: part 1 is skipped, and part 2 is read from its finished copy
                // in staging.
                Assert.Empty(m.Ranges);
            }
            Assert.False(File.Exists(Pack.At(dst, "a.txt")));
            Assert.Equal("second", File.ReadAllText(Pack.At(dst, "b.txt")));
        }

        // A mirror that serves the part at its full size but with a wrong header, or whose stream always ends a byte
        // short (its ranged request then gets nothing new): nine bad downloads, then NetException.
        [Theory]
        [InlineData("bad header")]
        [InlineData("short stream")]
        public void BadMirrorGivesNetException(string fault)
        {
            string exe = Pack.NewDir(), web = Pack.NewDir(), dst = Pack.NewDir();
            var ix = Pack.Make(exe, 1, ("a.txt", fault, 0, 1));
            Directory.CreateDirectory(Path.Combine(web, Set8));
            byte[] b = File.ReadAllBytes(Path.Combine(exe, Pack.Name(1)));
            if (fault == "bad header") b[0] = (byte)'X'; else b = b.Take(b.Length - 1).ToArray();
            File.WriteAllBytes(Path.Combine(web, Set8, Pack.Name(1)), b);
            File.Delete(Path.Combine(exe, Pack.Name(1)));
            using (var cts = new CancellationTokenSource())
            using (var m = new Mirror(web))
            {
                var ex = new Extractor();
                var src = new WebParts(ix, exe, Path.Combine(dst, "_garbetro"), new[] { m.Url }, ex.RunEvent, new HashSet<int>());
                src.Start(cts.Token);
                // Run goes on a task so the test can bound it at 60 s and cancel the token
                // afterwards, stopping any download still retrying.
                var run = Task.Run(() => ex.Run(ix, src, dst, cts.Token, new HashSet<int>()));
                bool ended = ((IAsyncResult)run).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(60));
                cts.Cancel();
                Assert.True(ended);
                // A faulted task wraps the thrown exception in an AggregateException, so the
                // NetException is its inner exception.
                var e = Assert.IsType<NetException>(run.Exception.InnerException);
                Assert.Equal(Pack.Name(1) + " (bad data)", e.Message);
            }
        }
    }

    // Its own class, so its retries (about three minutes of back-off) run beside the other tests.
    public class FailingMirrorTests
    {
        [Fact]
        public void MirrorWithoutThePartGivesNetException()
        {
            string exe = Pack.NewDir(), dst = Pack.NewDir();
            var ix = Pack.Make(exe, 1, ("a.txt", "never served", 0, 1));
            File.Delete(Path.Combine(exe, Pack.Name(1)));
            using (var m = new Mirror(Pack.NewDir()))
            {
                var ex = new Extractor();
                var src = new WebParts(ix, exe, Path.Combine(dst, "_garbetro"), new[] { m.Url }, ex.RunEvent, new HashSet<int>());
                src.Start(CancellationToken.None);
                var e = Assert.Throws<NetException>(() => ex.Run(ix, src, dst, CancellationToken.None, new HashSet<int>()));
                // A mirror over an empty folder answers 404 every time; nine requests are made
                // before giving up.
                Assert.Equal(9, m.Ranges.Count);
                // The message ends with the name of the part that could not be fetched.
                Assert.EndsWith(Pack.Name(1), e.Message);
            }
        }
    }
}
