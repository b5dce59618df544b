/*
 * Drives Extractor against two kinds of pack. One is the embedded sample index with its shipped
 * parts; the others are small packs that Pack.Make builds in temp folders. Each test loads or
 * builds a PackIndex and runs Extractor.Run with either a source folder or a LocalParts. It then
 * checks the written files, the DoneFiles and DoneBytes counters, or the exception raised.
 * Corrupt-input cases expect CorruptPartException naming the part. The pause and cancel cases run
 * Extractor on a second thread while the test thread flips Paused or cancels the token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GarbeTro;
using Xunit;

namespace GarbeTro.Tests
{
    public class InstallTests
    {
        // As /extract does when every part lies beside the EXE: the embedded index and the shipped ZBPack.001.
        [Fact]
        public void ShippedSampleInstallsFromLocalParts()
        {
            var ix = PackIndex.LoadEmbedded();
            string src = Path.GetDirectoryName(typeof(PackIndex).Assembly.Location), dst = Pack.NewDir();
            // CheckParts returns the names of unusable parts, so an empty result means every
            // shipped part is present and well formed before extraction starts.
            Assert.Empty(ix.CheckParts(src));
            var ex = new Extractor();
            ex.Run(ix, src, dst, CancellationToken.None);
            foreach (var f in ix.Files)
            {
                byte[] b = File.ReadAllBytes(Pack.At(dst, f.Path));
                Assert.Equal(f.Size, b.Length);
                Assert.Equal(f.Crc, Crc32.Compute(b, b.Length));
            }
            // DoneBytes counts uncompressed sizes, so after a full run it equals the index total,
            // just as DoneFiles equals the file count.
            Assert.Equal(ix.TotalRaw, ex.DoneBytes);
            Assert.Equal(ix.Files.Count, ex.DoneFiles);
            // Makes sure the sample uses the deflate path (method 1) and not only stored blobs.
            Assert.Contains(ix.Files, f => f.Method == 1);
        }

        [Fact]
        public void SkippedPartsCountAsDoneAndAreNotRead()
        {
            string dir = Pack.NewDir(), dst = Pack.NewDir();
            var ix = Pack.Make(dir, 2, ("a.txt", "one", 0, 1), ("b.txt", "two", 1, 2));
            // Part 1 is removed, so the run would fail if the extractor tried to open it; skipping
            // it must mean it is never read.
            File.Delete(Path.Combine(dir, Pack.Name(1)));
            var ex = new Extractor();
            ex.Run(ix, new LocalParts(ix, dir), dst, CancellationToken.None, new HashSet<int> { 1 });
            Assert.False(File.Exists(Pack.At(dst, "a.txt")));
            Assert.Equal("two", File.ReadAllText(Pack.At(dst, "b.txt")));
            // Files in skipped parts still count: 2 files, and 3 + 3 = 6 bytes for "one" and
            // "two", even though only b.txt is written.
            Assert.Equal(2, ex.DoneFiles);
            Assert.Equal(6, ex.DoneBytes);
        }

        [Fact]
        public void CheckPartsNamesMissingShortAndWrongHeaderParts()
        {
            string dir = Pack.NewDir();
            var ix = Pack.Make(dir, 6, ("a.txt", "some text here", 0, 3));
            File.Delete(Path.Combine(dir, Pack.Name(2)));
            string p3 = Path.Combine(dir, Pack.Name(3));
            // Thirty bytes is shorter than the 32-byte part header Pack.Make writes, so part 3
            // cannot hold its header, let alone its blob.
            File.WriteAllBytes(p3, File.ReadAllBytes(p3).Take(30).ToArray());
            // 4 XOR 9 = 13, so part 4's header claims to be part 13; part 1 is left intact and
            // must not be listed.
            Poke(dir, 4, 24, 9);     // part number
            Poke(dir, 5, 8, 0xFF);   // SetId
            Poke(dir, 6, 0, (byte)'X'); // tag
            Assert.Equal(new[] { Pack.Name(2), Pack.Name(3), Pack.Name(4), Pack.Name(5), Pack.Name(6) }, ix.CheckParts(dir));
        }

        static void Poke(string dir, int part, int at, byte v)
        {
            string p = Path.Combine(dir, Pack.Name(part));
            // Flips the given bits of one byte of a part file in place.
            var b = File.ReadAllBytes(p); b[at] ^= v; File.WriteAllBytes(p, b);
        }

        [Theory]
        [InlineData("crc")]
        [InlineData("short deflate")]
        [InlineData("escaping path")]
        [InlineData("truncated part")]
        public void BadBlobGivesCorruptPart(string fault)
        {
            string dir = Pack.NewDir(), dst = Path.Combine(Pack.NewDir(), "game");
            var ix = Pack.Make(dir, 1, (fault == "escaping path" ? "../evil.txt" : "a.txt", "hello, corrupt world", (byte)(fault == "short deflate" ? 1 : 0), 1));
            string part = Path.Combine(dir, Pack.Name(1));
            var b = File.ReadAllBytes(part);
            // Byte 33 is the second byte of the stored "hello, corrupt world" blob, which starts
            // right after the 32-byte header, so the data no longer matches its CRC.
            if (fault == "crc") { b[33] ^= 1; File.WriteAllBytes(part, b); }
            // Raising the recorded size by 10 makes the deflate stream end before the expected
            // byte count.
            if (fault == "short deflate") ix.Files[0].Size += 10;
            // Forty bytes keeps the 32-byte header and only 8 of the blob's 20 bytes.
            if (fault == "truncated part") File.WriteAllBytes(part, b.Take(40).ToArray());
            var e = Assert.Throws<CorruptPartException>(() => new Extractor().Run(ix, dir, dst, CancellationToken.None));
            Assert.Equal(Pack.Name(1), e.PartName);
            // Neither the intended file nor a path escaping dst may appear; dst is a subfolder so
            // that evil.txt would land beside it where it can be checked.
            Assert.False(File.Exists(Pack.At(dst, "a.txt")));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dst), "evil.txt")));
        }

        [Fact]
        public void PauseHoldsExtractionUntilResumed()
        {
            string dir = Pack.NewDir(), dst = Pack.NewDir();
            var ix = Pack.Make(dir, 1, ("a.txt", "paused", 1, 1));
            var ex = new Extractor { Paused = true };
            var t = new Thread(() => ex.Run(ix, dir, dst, CancellationToken.None));
            t.Start();
            // Join timing out after 600 ms shows Run is blocked while Paused is set, and DoneFiles
            // staying 0 shows nothing was extracted meanwhile.
            Assert.False(t.Join(600));
            Assert.Equal(0, ex.DoneFiles);
            ex.Paused = false;
            Assert.True(t.Join(10000));
            Assert.Equal("paused", File.ReadAllText(Pack.At(dst, "a.txt")));
        }

        [Fact]
        public void CancelStopsWithoutWritingFiles()
        {
            string dir = Pack.NewDir(), dst = Pack.NewDir();
            var ix = Pack.Make(dir, 1, ("a.txt", "cancelled", 0, 1));
            var ex = new Extractor { Paused = true };
            var cts = new CancellationTokenSource();
            Exception err = null;
            var t = new Thread(() => { try { ex.Run(ix, dir, dst, cts.Token); } catch (Exception e) { err = e; } });
            t.Start();
            // The pause keeps Run from finishing, so the cancel reaches a run that is still in
            // progress.
            Thread.Sleep(300);
            cts.Cancel();
            Assert.True(t.Join(10000));
            // IsAssignableFrom also accepts a subclass such as TaskCanceledException.
            Assert.IsAssignableFrom<OperationCanceledException>(err);
            Assert.False(File.Exists(Pack.At(dst, "a.txt")));
        }
    }
}
