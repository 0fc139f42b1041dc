/*
 * Serializes a copied patch of world into gzip-compressed binary data and restores it. LinkGrid
 * holds square height, paint and biome grids laid out around a source centre, answers blended
 * height/paint and nearest-cell biome lookups in grid-local coordinates, and can be saved to or
 * loaded from its own file. LinkPackage wraps one LinkGrid with world identity fields, LinkZdo
 * object records, zones, keys, an int-to-int map and LinkSample and LinkChest entries. Its Write
 * and Read walk the fields in exactly the same order, because nothing in the stream is tagged:
 * adding or reordering a field on one side breaks every file read by the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace SymeNix
{
    /// <summary>
    /// Grids are square and stored row by row (index = z * side + x), with grid-local coordinate 0
    /// at the centre cell, so a local position maps to a cell by adding Half.
    /// </summary>
    public sealed class LinkGrid
    {
        /// <summary>
        /// Written as an empty string when null, so it reads back as "" rather than null.
        /// </summary>
        public string World;
        public double SrcCx, SrcCz;
        /// <summary>
        /// N and BN are never written; Read rebuilds them as 2 * Half + 1 and 2 * BHalf + 1, so
        /// Half = 64 gives 129 samples per side.
        /// </summary>
        public int Half, N, BHalf, BN;
        public ushort[] H;        // height scaled 0.01m, offset +100
        public byte[] M;          // paint mask RGBA
        public byte[] B;          // biome grid

        /// <summary>
        /// Inverse of Enc: 0 decodes to -100 and 65535 to 555.35, the full range a stored height
        /// can hold.
        /// </summary>
        public static float Dec(ushort v)
        {
            return v * 0.01f - 100f;
        }

        /// <summary>
        /// Heights are rounded to the nearest centimetre and clamped, e.g. 12.34 gives (112.34 *
        /// 100) = 11234, while anything below -100 stores 0 and decodes back as -100.
        /// </summary>
        public static ushort Enc(float h)
        {
            return (ushort)Mathf.Clamp(Mathf.RoundToInt((h + 100.0f) * 100.0f), 0, 65535);
        }

        /// <summary>
        /// Turns a single-bit flag into the 1-based position of its lowest set bit, keeping 0 for
        /// none. For 8 the loop shifts 8, 4, 2 to 1 and returns 4. With several bits set, only the
        /// lowest survives.
        /// </summary>
        public static byte BiomeIndex(Heightmap.Biome b)
        {
            int v = (int)b;
            if (v == 0)
                return 0;
            byte i = 1;
            while ((v & 1) == 0)
            {
                v >>= 1;
                i++;
            }
            return i;
        }

        /// <summary>
        /// Inverse of BiomeIndex: 4 gives 1 &lt;&lt; 3 = 8, and 0 stays 0.
        /// </summary>
        public static Heightmap.Biome BiomeOf(byte i)
        {
            if (i == 0)
                return (Heightmap.Biome)0;
            return (Heightmap.Biome)(1 << (i - 1));
        }

        // Bilinear sample.
        public float Height(double lx, double lz, out Color mask)
        {
            // Positions outside the grid are clamped to its edge, so sampling never reads out of
            // range and far points return edge values.
            double fx = Math.Max(0.0, Math.Min(N - 1, lx + Half));
            double fz = Math.Max(0.0, Math.Min(N - 1, lz + Half));
            // Capping the cell at N - 2 keeps the +1 neighbours inside the row and column. On the
            // last edge (fx = N - 1) this gives tx = 1, the exact edge sample. With Half = 64, lx
            // = 10.25 and lz = -3.5 this gives ix = 74, iz = 60, tx = 0.25 and tz = 0.5.
            int ix = Math.Min(N - 2, (int)fx), iz = Math.Min(N - 2, (int)fz);
            float tx = (float)(fx - ix), tz = (float)(fz - iz);
            int a = iz * N + ix, b = a + 1, c = a + N, d = c + 1;
            float v = Mathf.Lerp(Mathf.Lerp(Dec(H[a]), Dec(H[b]), tx), Mathf.Lerp(Dec(H[c]), Dec(H[d]), tx), tz);
            // On an exact grid point the four-way blend would return the corner colour anyway, so
            // the shortcut skips three colour conversions and two lerps.
            if (tx == 0f && tz == 0f)
            {
                mask = Col(a);
                return v;
            }
            // Paint is blended with the same weights as height, so both stay aligned.
            mask = Color.Lerp(Color.Lerp(Col(a), Col(b), tx), Color.Lerp(Col(c), Col(d), tx), tz);
            return v;
        }

        /// <summary>
        /// Each cell owns four consecutive bytes in M, scaled from 0..255 to 0..1.
        /// </summary>
        Color Col(int i)
        {
            int o = i * 4;
            return new Color(M[o] / 255f, M[o + 1] / 255f, M[o + 2] / 255f, M[o + 3] / 255f);
        }

        public Heightmap.Biome Biome(double lx, double lz)
        {
            // One biome cell spans two local units, and the nearest cell is taken with no
            // blending. With Half = 64 and lx = 10.25, (74.25 / 2) = 37.125 rounds to 37.
            // Math.Round sends exact halves to the even neighbour.
            int bx = (int)Math.Round((lx + Half) / 2);
            int bz = (int)Math.Round((lz + Half) / 2);
            bx = Math.Max(0, Math.Min(BN - 1, bx));
            bz = Math.Max(0, Math.Min(BN - 1, bz));
            return BiomeOf(B[bz * BN + bx]);
        }

        /// <summary>
        /// Each array gets a length prefix so Read can take the exact byte count before it checks
        /// the sizes.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write(World ?? "");
            w.Write(SrcCx);
            w.Write(SrcCz);
            w.Write(Half);
            w.Write(BHalf);
            // The ushort heights are copied as raw memory bytes, two per sample, in the machine's
            // byte order.
            byte[] hb = new byte[H.Length * 2];
            Buffer.BlockCopy(H, 0, hb, 0, hb.Length);
            w.Write(hb.Length);
            w.Write(hb);
            w.Write(M.Length);
            w.Write(M);
            w.Write(B.Length);
            w.Write(B);
        }

        /// <summary>
        /// Fields are read in the same order Write emits them. Any array whose length disagrees
        /// with the rebuilt N or BN rejects the whole grid instead of leaving later index math to
        /// fail.
        /// </summary>
        public static LinkGrid Read(BinaryReader r)
        {
            LinkGrid g = new LinkGrid();
            g.World = r.ReadString();
            g.SrcCx = r.ReadDouble();
            g.SrcCz = r.ReadDouble();
            g.Half = r.ReadInt32();
            g.BHalf = r.ReadInt32();
            g.N = 2 * g.Half + 1;
            g.BN = 2 * g.BHalf + 1;
            byte[] hb = r.ReadBytes(r.ReadInt32());
            g.H = new ushort[hb.Length / 2];
            Buffer.BlockCopy(hb, 0, g.H, 0, hb.Length);
            g.M = r.ReadBytes(r.ReadInt32());
            g.B = r.ReadBytes(r.ReadInt32());
            if (g.H.Length != g.N * g.N || g.M.Length != g.N * g.N * 4 || g.B.Length != g.BN * g.BN)
                throw new InvalidDataException("link grid size mismatch");
            return g;
        }

        /// <summary>
        /// The grid is written to a side file and moved into place only after the using blocks have
        /// closed the streams and flushed the gzip trailer. An interrupted save therefore leaves
        /// the old file intact.
        /// </summary>
        public void SaveFile(string path)
        {
            using (FileStream fs = File.Create(path + ".tmp"))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Compress))
            using (BinaryWriter w = new BinaryWriter(gz))
            {
                w.Write(0x44495247);   // "GRID"
                Write(w);
            }

            // File.Move fails when the target exists, so the old file is removed first.
            if (File.Exists(path))
                File.Delete(path);
            File.Move(path + ".tmp", path);
        }

        /// <summary>
        /// The tag is checked inside the decompressed stream, matching where SaveFile put it.
        /// </summary>
        public static LinkGrid LoadFile(string path)
        {
            using (FileStream fs = File.OpenRead(path))
            using (GZipStream gz = new GZipStream(fs, CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(gz))
            {
                if (r.ReadInt32() != 0x44495247)
                    throw new InvalidDataException("not a link grid");
                return Read(r);
            }
        }

        /// <summary>
        /// The cache is shared by all threads, hence the lock in SectorFor. It holds one instance
        /// per biome value for the life of the process.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, BiomeSector> _sectors = new Dictionary<Heightmap.Biome, BiomeSector>();

        /// <summary>
        /// Builds a sector on first request and returns that same instance on later calls for the
        /// same biome.
        /// </summary>
        public static BiomeSector SectorFor(Heightmap.Biome b)
        {
            lock (_sectors)
            {
                BiomeSector s;
                if (!_sectors.TryGetValue(b, out s))
                    _sectors[b] = s = new BiomeSector(null, b);
                return s;
            }
        }
    }

    /// <summary>
    /// One object record. The typed lists below keep their entries in order and may repeat a key;
    /// they are written and read back as given.
    /// </summary>
    public sealed class LinkZdo
    {
        public long OldUser;
        public uint OldId;
        public int Prefab;
        public float Rx, Y, Rz;   // relative to grid centre
        public Quaternion Rot;
        public byte Type;
        public bool Persistent, Distant;
        public byte ConnType;
        public long ConnUser;
        public uint ConnId;

        /// <summary>
        /// Not null-coalesced by Package Write, unlike World in LinkGrid.
        /// </summary>
        public string Name = "";
        public List<KeyValuePair<int, float>> F = new List<KeyValuePair<int, float>>();
        public List<KeyValuePair<int, Vector3>> V = new List<KeyValuePair<int, Vector3>>();
        public List<KeyValuePair<int, Quaternion>> Q = new List<KeyValuePair<int, Quaternion>>();
        public List<KeyValuePair<int, int>> I = new List<KeyValuePair<int, int>>();
        public List<KeyValuePair<int, long>> L = new List<KeyValuePair<int, long>>();
        public List<KeyValuePair<int, string>> S = new List<KeyValuePair<int, string>>();
        public List<KeyValuePair<int, byte[]>> BA = new List<KeyValuePair<int, byte[]>>();
    }

    /// <summary>
    /// Position fields share the grid-centre frame used by LinkZdo.
    /// </summary>
    public sealed class LinkSample
    {
        public string Name;
        public float Rx, Y, Rz, Gap;
    }

    public sealed class LinkChest
    {
        public string Name;
        public float Rx, Y, Rz;
        public int Items, Stacks;
    }

    /// <summary>
    /// A package is a whole compressed stream: a tag and Version, the identity fields, one
    /// LinkGrid, then count-prefixed sections in a fixed order.
    /// </summary>
    public sealed class LinkPackage
    {
        public const int Magic = 0x4B4E4C56;
        /// <summary>
        /// Read rejects only versions above this value, so a bump must keep older layouts readable.
        /// </summary>
        public const int Version = 1;

        public string World = "";
        public string SeedName = "";
        public string Note = "";
        public int Seed, WorldGenVersion;
        public long WorldUid;
        public double CropRadius;
        public LinkGrid Grid;
        public List<LinkZdo> Zdos = new List<LinkZdo>();
        public List<Vector2s> Zones = new List<Vector2s>();
        public List<string> Keys = new List<string>();
        public Dictionary<int, int> Unknown = new Dictionary<int, int>();
        public List<LinkSample> Samples = new List<LinkSample>();
        public List<LinkChest> Chests = new List<LinkChest>();

        /// <summary>
        /// leaveOpen is true, so the caller keeps and must dispose its own stream. The gzip data is
        /// finished when the inner writer is disposed.
        /// </summary>
        public void Write(Stream s)
        {
            using (GZipStream gz = new GZipStream(s, CompressionMode.Compress, true))
            using (BinaryWriter w = new BinaryWriter(gz))
            {
                w.Write(Magic);
                w.Write(Version);
                w.Write(World);
                w.Write(SeedName);
                w.Write(Note);
                w.Write(Seed);
                w.Write(WorldGenVersion);
                w.Write(WorldUid);
                w.Write(CropRadius);
                Grid.Write(w);

                // Each section starts with its count so Read knows how many entries follow.
                w.Write(Zdos.Count);
                foreach (LinkZdo z in Zdos)
                {
                    w.Write(z.OldUser);
                    w.Write(z.OldId);
                    w.Write(z.Prefab);
                    w.Write(z.Name);
                    w.Write(z.Rx);
                    w.Write(z.Y);
                    w.Write(z.Rz);
                    w.Write(z.Rot.x);
                    w.Write(z.Rot.y);
                    w.Write(z.Rot.z);
                    w.Write(z.Rot.w);
                    w.Write(z.Type);
                    w.Write(z.Persistent);
                    w.Write(z.Distant);

                    w.Write(z.F.Count);
                    foreach (var kv in z.F)
                    {
                        w.Write(kv.Key);
                        w.Write(kv.Value);
                    }
                    w.Write(z.V.Count);
                    foreach (var kv in z.V)
                    {
                        w.Write(kv.Key);
                        w.Write(kv.Value.x);
                        w.Write(kv.Value.y);
                        w.Write(kv.Value.z);
                    }
                    w.Write(z.Q.Count);
                    foreach (var kv in z.Q)
                    {
                        w.Write(kv.Key);
                        w.Write(kv.Value.x);
                        w.Write(kv.Value.y);
                        w.Write(kv.Value.z);
                        w.Write(kv.Value.w);
                    }
                    w.Write(z.I.Count);
                    foreach (var kv in z.I)
                    {
                        w.Write(kv.Key);
                        w.Write(kv.Value);
                    }
                    w.Write(z.L.Count);
                    foreach (var kv in z.L)
                    {
                        w.Write(kv.Key);
                        w.Write(kv.Value);
                    }
                    w.Write(z.S.Count);
                    foreach (var kv in z.S)
                    {
                        w.Write(kv.Key);
                        // Null strings are stored as "" and so come back empty, not null.
                        w.Write(kv.Value ?? "");
                    }
                    w.Write(z.BA.Count);
                    foreach (var kv in z.BA)
                    {
                        w.Write(kv.Key);
                        // A null array is stored as length 0 and reads back as an empty array.
                        w.Write(kv.Value == null ? 0 : kv.Value.Length);
                        if (kv.Value != null)
                            w.Write(kv.Value);
                    }
                    // The connection fields come after all value lists, not in declaration order.
                    // Read follows this placement.
                    w.Write(z.ConnType);
                    w.Write(z.ConnUser);
                    w.Write(z.ConnId);
                }

                w.Write(Zones.Count);
                foreach (Vector2s z in Zones)
                {
                    w.Write(z.x);
                    w.Write(z.y);
                }

                w.Write(Keys.Count);
                foreach (string k in Keys)
                    w.Write(k);

                // Dictionary enumeration order is not fixed, but each pair is self-contained, so
                // order does not matter here.
                w.Write(Unknown.Count);
                foreach (var kv in Unknown)
                {
                    w.Write(kv.Key);
                    w.Write(kv.Value);
                }

                w.Write(Samples.Count);
                foreach (LinkSample sa in Samples)
                {
                    w.Write(sa.Name);
                    w.Write(sa.Rx);
                    w.Write(sa.Y);
                    w.Write(sa.Rz);
                    w.Write(sa.Gap);
                }
                w.Write(Chests.Count);
                foreach (LinkChest c in Chests)
                {
                    w.Write(c.Name);
                    w.Write(c.Rx);
                    w.Write(c.Y);
                    w.Write(c.Rz);
                    w.Write(c.Items);
                    w.Write(c.Stacks);
                }
            }
        }

        /// <summary>
        /// The source stream is left open for the caller, as in Write.
        /// </summary>
        public static LinkPackage Read(Stream s)
        {
            using (GZipStream gz = new GZipStream(s, CompressionMode.Decompress, true))
            using (BinaryReader r = new BinaryReader(gz))
            {
                if (r.ReadInt32() != Magic)
                    throw new InvalidDataException("not a Renvitro world link package");
                int ver = r.ReadInt32();
                if (ver > Version)
                    throw new InvalidDataException("link package version " + ver + " is newer than this plugin");

                LinkPackage p = new LinkPackage();
                p.World = r.ReadString();
                p.SeedName = r.ReadString();
                p.Note = r.ReadString();
                p.Seed = r.ReadInt32();
                p.WorldGenVersion = r.ReadInt32();
                p.WorldUid = r.ReadInt64();
                p.CropRadius = r.ReadDouble();
                p.Grid = LinkGrid.Read(r);

                int n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                {
                    LinkZdo z = new LinkZdo();
                    z.OldUser = r.ReadInt64();
                    z.OldId = r.ReadUInt32();
                    z.Prefab = r.ReadInt32();
                    z.Name = r.ReadString();
                    z.Rx = r.ReadSingle();
                    z.Y = r.ReadSingle();
                    z.Rz = r.ReadSingle();
                    // C# evaluates arguments left to right, so the four reads fill x, y, z, w in
                    // the order Write stored them.
                    z.Rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    z.Type = r.ReadByte();
                    z.Persistent = r.ReadBoolean();
                    z.Distant = r.ReadBoolean();

                    int m;
                    m = r.ReadInt32();
                    for (int j = 0; j < m; j++)
                        z.F.Add(new KeyValuePair<int,float>(r.ReadInt32(), r.ReadSingle()));
                    m = r.ReadInt32();
                    for (int j = 0; j < m; j++)
                        z.V.Add(new KeyValuePair<int,Vector3>(r.ReadInt32(), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())));
                    m = r.ReadInt32();
                    for (int j = 0; j < m; j++)
                        z.Q.Add(new KeyValuePair<int,Quaternion>(r.ReadInt32(), new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())));
                    m = r.ReadInt32();
                    for (int j = 0; j < m; j++)
                        z.I.Add(new KeyValuePair<int,int>(r.ReadInt32(), r.ReadInt32()));
                    m = r.ReadInt32();
                    for (int j = 0; j < m; j++)
                        z.L.Add(new KeyValuePair<int,long>(r.ReadInt32(), r.ReadInt64()));
                    m = r.ReadInt32();
                    for (int j = 0; j < m; j++)
                        z.S.Add(new KeyValuePair<int,string>(r.ReadInt32(), r.ReadString()));
                    // Each byte array is read as a key, a length, then that many bytes.
                    m = r.ReadInt32();
                    for (int j = 0; j < m; j++)
                    {
                        int hash = r.ReadInt32();
                        int len = r.ReadInt32();
                        z.BA.Add(new KeyValuePair<int,byte[]>(hash, r.ReadBytes(len)));
                    }
                    z.ConnType = r.ReadByte();
                    z.ConnUser = r.ReadInt64();
                    z.ConnId = r.ReadUInt32();

                    p.Zdos.Add(z);
                }

                n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                    p.Zones.Add(new Vector2s(r.ReadInt16(), r.ReadInt16()));
                n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                    p.Keys.Add(r.ReadString());
                n = r.ReadInt32();
                // The indexer is used, so a repeated key keeps its last value instead of throwing.
                for (int i = 0; i < n; i++)
                    p.Unknown[r.ReadInt32()] = r.ReadInt32();
                n = r.ReadInt32();
                // Object initializers assign in written order, so these reads match the field
                // order in Write.
                for (int i = 0; i < n; i++)
                    p.Samples.Add(new LinkSample {
                        Name = r.ReadString(), Rx = r.ReadSingle(), Y = r.ReadSingle(),
                        Rz = r.ReadSingle(), Gap = r.ReadSingle() });
                n = r.ReadInt32();
                for (int i = 0; i < n; i++)
                    p.Chests.Add(new LinkChest {
                        Name = r.ReadString(), Rx = r.ReadSingle(), Y = r.ReadSingle(),
                        Rz = r.ReadSingle(), Items = r.ReadInt32(), Stacks = r.ReadInt32() });

                // Every section has been read, so the stream is now at the end of the package
                // data.
                return p;
            }
        }
    }
}
