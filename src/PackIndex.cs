/*
 * Reads the installer's binary package index and checks the package parts on disk against it. Load
 * parses a header, part names with sizes, per-file records and directory names from a
 * little-endian stream; LoadEmbedded takes that stream from a resource in this assembly.
 * CheckParts compares each part's length and 32-byte header with the index, and Crc32 computes a
 * table-driven CRC-32 over a buffer prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarbeTro
{
    /// <summary>
    /// Filled by Load in stored order: path, size, time, CRC, part, offset, stored size, method.
    /// </summary>
    public sealed class PackFile
    {
        public string Path;
        public long Size, MTime, Offset, CSize;
        public uint Crc;
        public int Part;
        public byte Method;
    }

    // ZBIX v1.
    public sealed class PackIndex
    {
        /// <summary>
        /// Parallel lists with one entry per part; CheckParts expects part i's header to carry the
        /// number i + 1.
        /// </summary>
        public readonly List<string> PartNames = new List<string>();
        public readonly List<long> PartSizes = new List<long>();
        public readonly List<PackFile> Files = new List<PackFile>();
        public readonly List<string> Dirs = new List<string>();
        public byte[] SetId;
        /// <summary>
        /// Read from the header, not summed from Files.
        /// </summary>
        public long TotalRaw;

        // The index is compiled into the EXE as a resource, so the installer is
        // a single file that carries its own verification data.
        public static PackIndex LoadEmbedded()
        {
            // The resource name must match exactly; a missing resource yields a null stream, which
            // makes Load fail.
            using (var s = typeof(PackIndex).Assembly.GetManifestResourceStream("index.bin"))
                return Load(s);
        }

        static string Str(BinaryReader r)
        {
            // A string is a 16-bit byte length followed by UTF-8, so at most 65,535 bytes.
            int n = r.ReadUInt16();
            return System.Text.Encoding.UTF8.GetString(r.ReadBytes(n));
        }

        public static PackIndex Load(Stream s)
        {
            var r = new BinaryReader(s);
            // Rejects a wrong magic tag or a version other than 1 before reading any counts.
            if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "ZBIX")
                throw new InvalidDataException("index magic");
            if (r.ReadUInt32() != 1u) throw new InvalidDataException("index version");
            var ix = new PackIndex();
            ix.SetId = r.ReadBytes(16);
            ix.TotalRaw = r.ReadInt64();
            uint np = r.ReadUInt32();
            for (int i = 0; i < np; i++) { ix.PartNames.Add(Str(r)); ix.PartSizes.Add((long)r.ReadUInt64()); }
            uint nf = r.ReadUInt32();
            for (int i = 0; i < nf; i++)
            {
                var f = new PackFile();
                f.Path = Str(r); f.Size = (long)r.ReadUInt64(); f.MTime = r.ReadInt64();
                // Part is stored in 16 bits; the 64-bit unsigned fields are cast to long.
                f.Crc = r.ReadUInt32(); f.Part = r.ReadUInt16(); f.Offset = (long)r.ReadUInt64();
                f.CSize = (long)r.ReadUInt64(); f.Method = r.ReadByte();
                ix.Files.Add(f);
            }
            uint nd = r.ReadUInt32();
            for (int i = 0; i < nd; i++) ix.Dirs.Add(Str(r));
            return ix;
        }

        // Returns the names of missing / wrong parts. Empty == ready to install.
        public List<string> CheckParts(string dir)
        {
            // A part is bad if it is absent, has another length or cannot be read, or if its
            // header lacks the 4-byte tag, the SetId at bytes 8 to 23, or its 1-based number at
            // offset 24. Any exception also marks the part bad instead of stopping the check.
            var bad = new List<string>();
            for (int i = 0; i < PartNames.Count; i++)
            {
                string p = System.IO.Path.Combine(dir, PartNames[i]);
                try
                {
                    var fi = new FileInfo(p);
                    if (!fi.Exists || fi.Length != PartSizes[i]) { bad.Add(PartNames[i]); continue; }
                    using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var head = new byte[32];
                        if (fs.Read(head, 0, 32) != 32 ||
                            head[0] != 0x5A || head[1] != 0x42 || head[2] != 0x50 || head[3] != 0x4B ||
                            !head.Skip(8).Take(16).SequenceEqual(SetId) ||
                            BitConverter.ToUInt32(head, 24) != i + 1) bad.Add(PartNames[i]);
                    }
                }
                catch { bad.Add(PartNames[i]); }
            }
            return bad;
        }
    }

    public static class Crc32
    {
        /// <summary>
        /// The 256-entry table is built once, when the class is first used.
        /// </summary>
        static readonly uint[] T = Make();
        static uint[] Make()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Uses the reflected CRC-32 polynomial 0xEDB88320 and processes the low bit first.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[n] = c;
            }
            return t;
        }
        /// <summary>
        /// Hashes only the first len bytes, starting from all ones and inverting at the end; each
        /// call starts fresh.
        /// </summary>
        public static uint Compute(byte[] b, int len)
        {
            uint c = 0xFFFFFFFF;
            for (int i = 0; i < len; i++) c = T[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFF;
        }
    }
}
