/*
 * Supplies the test fixtures. Pack builds a complete pack on disk and returns the PackIndex the
 * program would load from it. Mirror is a small HTTP server over a folder that records each
 * request's Range header. Pack.Make writes a 32-byte header per part and appends each file's blob
 * to its part, recording the blob's offset in the file table. It then writes the parts to disk and
 * assembles the index stream for PackIndex.Load. All packs built in one test run share SetId.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GarbeTro;

namespace GarbeTro.Tests
{
    // Writes a ZBIX index and its ZBPK parts (ZBPack.001, ...) into a folder, as the shipped sample is laid out.
    static class Pack
    {
        /// <summary>
        /// One random set identity per test run, written into every index and part header; WebTests
        /// names mirror folders after it.
        /// </summary>
        public static readonly byte[] SetId = Guid.NewGuid().ToByteArray();

        public static string NewDir()
        {
            // A fresh GUID-named folder under the temp path keeps tests from sharing files.
            string d = Path.Combine(Path.GetTempPath(), "garbetro-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        // Where the program puts rel under dir: it joins them with a backslash, which is a plain name character on Linux.
        public static string At(string dir, string rel) { return Path.Combine(dir + "\\", rel); }

        public static PackIndex Make(string dir, int parts, params (string path, string text, byte method, int part)[] files)
        {
            var blobs = new List<MemoryStream>();
            for (int p = 1; p <= parts; p++)
            {
                var h = new MemoryStream();
                // Header layout: tag at 0, version 1 at 4, SetId at 8–23, part number at 24, four
                // zero bytes at 28, 32 bytes in all; the CheckParts test pokes these offsets.
                h.Write(Encoding.ASCII.GetBytes("ZBPK"), 0, 4); h.Write(BitConverter.GetBytes(1u), 0, 4);
                h.Write(SetId, 0, 16); h.Write(BitConverter.GetBytes((uint)p), 0, 4); h.Write(new byte[4], 0, 4);
                blobs.Add(h);
            }
            var fs = new MemoryStream(); var w = new BinaryWriter(fs);
            w.Write(files.Length);
            long total = 0;
            foreach (var f in files)
            {
                byte[] data = Encoding.UTF8.GetBytes(f.text), blob = data;
                // Method 1 stores raw deflate output and method 0 the UTF-8 bytes as they are; the
                // recorded size and CRC always describe the uncompressed data.
                if (f.method == 1)
                {
                    var ms = new MemoryStream();
                    using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(data, 0, data.Length);
                    blob = ms.ToArray();
                }
                var part = blobs[f.part - 1];
                Str(w, f.path); w.Write((ulong)data.Length); w.Write(DateTime.UtcNow.ToFileTimeUtc());
                // The offset is the part's length before this blob is appended, so the first blob
                // in any part sits at 32, right after the header.
                w.Write(Crc32.Compute(data, data.Length)); w.Write((ushort)f.part); w.Write((ulong)part.Length);
                w.Write((ulong)blob.Length); w.Write(f.method);
                part.Write(blob, 0, blob.Length);
                // The index total sums uncompressed sizes; for "one" and "two" it is 6.
                total += data.Length;
            }
            var ix = new MemoryStream(); var iw = new BinaryWriter(ix);
            // Index order: tag, version, SetId, total raw bytes, part count, then a name and
            // length per part, then the file table built above.
            iw.Write(Encoding.ASCII.GetBytes("ZBIX")); iw.Write(1u); iw.Write(SetId); iw.Write(total); iw.Write((uint)parts);
            // Parts are written out only after every blob has been appended, so each recorded part
            // length is final.
            for (int p = 1; p <= parts; p++)
            {
                File.WriteAllBytes(Path.Combine(dir, Name(p)), blobs[p - 1].ToArray());
                Str(iw, Name(p)); iw.Write((ulong)blobs[p - 1].Length);
            }
            iw.Write(fs.ToArray()); iw.Write(1u); Str(iw, "Data");
            // Rewinds so Load reads the index from its start.
            ix.Position = 0;
            return PackIndex.Load(ix);
        }

        public static string Name(int p) { return "ZBPack." + p.ToString("000"); }

        static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write((ushort)b.Length); w.Write(b); }
    }

    // A mirror on 127.0.0.1 that serves the files under its folder, honouring "Range: bytes=N-".
    sealed class Mirror : IDisposable
    {
        readonly HttpListener _l = new HttpListener();
        readonly string _dir;
        public readonly string Url;
        public readonly List<string> Ranges = new List<string>();

        public Mirror(string dir)
        {
            // Binding port 0 lets the OS pick a free port, and the listener is stopped at once so
            // HttpListener can take that port.
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port + "/"; t.Stop();
            _dir = dir; _l.Prefixes.Add(Url); _l.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends this background
                // thread.
                try { c = _l.GetContext(); } catch { return; }
                string f = Path.Combine(_dir, c.Request.Url.AbsolutePath.TrimStart('/'));
                string range = c.Request.Headers["Range"];
                // A request without Range adds null, so Ranges counts every request, not only
                // ranged ones.
                lock (Ranges) Ranges.Add(range);
                if (!File.Exists(f)) c.Response.StatusCode = 404;
                else
                {
                    byte[] b = File.ReadAllBytes(f);
                    // Substring(6) drops "bytes=" and the trailing dash is trimmed, so "bytes=40-"
                    // gives 40 and the reply is a 206 carrying the bytes from 40 on.
                    int from = range != null ? int.Parse(range.Substring(6).TrimEnd('-')) : 0;
                    if (range != null) c.Response.StatusCode = 206;
                    c.Response.OutputStream.Write(b, from, b.Length - from);
                }
                c.Response.Close();
            }
        }

        public void Dispose() { _l.Close(); }
    }
}
