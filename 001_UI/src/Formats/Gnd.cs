/*
 * Parses a buffer tagged "GRGN" in a fixed order: version, size and zoom, texture names, a
 * lightmap block, tile records, then one cube per grid cell. Load keeps the whole buffer and the
 * offset just past the cubes, so water can be read on demand afterwards. ReadWater reads one
 * default water record from that offset. ReadWaterZones starts from those defaults and reads a
 * per-zone grid behind them. Both readers depend on state that only Load sets, so on an instance
 * built any other way ReadWater returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvneVik.Core;

namespace EvneVik.Formats
{
    /// <summary>
    /// Grid de cubos, tiles com 4 uvs/vertices e faixa de lightmaps.
    /// </summary>
    public sealed class Gnd
    {
        /// <summary>
        /// The values are read per cell in file order: four heights scaled by 0.2, then three int
        /// tile fields.
        /// </summary>
        public struct Cube
        {
            public float H1, H2, H3, H4;
            public int TileUp, TileFront, TileRight;
        }

        /// <summary>
        /// Texture holds an index into the deduplicated Textures list. The colour bytes are stored
        /// in the file as B, G, R, A.
        /// </summary>
        public struct Tile
        {
            public float U1, U2, U3, U4, V1, V2, V3, V4;
            public int Texture;
            public int Light;
            public byte R, G, B, A;
        }

        /// <summary>
        /// Version packs the major number in the high byte and the minor in the low byte, so 1.8
        /// becomes 0x108, which the water readers compare against.
        /// </summary>
        public int Version, Width, Height;
        public float Zoom;
        public List<string> Textures = new List<string>();
        /// <summary>
        /// The 8 defaults are overwritten by Load. After Load, LightmapPerCell holds W*H*perCell
        /// entries of 4 bytes each per lightmap.
        /// </summary>
        public int LightmapCount, LightmapW = 8, LightmapH = 8, LightmapPerCell;
        public byte[] LightmapData;
        public Tile[] Tiles;
        public Cube[] Cubes;
        /// <summary>
        /// Set to the read position right after the last cube, so it marks where the water data
        /// starts.
        /// </summary>
        public int WaterOffset;
        /// <summary>
        /// Keeps the whole input buffer so the water readers can parse it again later.
        /// </summary>
        private byte[] dados;
        public static Gnd Load(byte[] data)
        {
            if (data.Length < 14 || data[0] != 'G' || data[1] != 'R' || data[2] != 'G' || data[3] != 'N')
            {
                throw new InvalidDataException("GND: cabecalho invalido");
            }
            BinReader r = new BinReader(data, 4);
            Gnd g = new Gnd();
            int major = r.U8(), minor = r.U8();
            g.Version = major << 8 | minor;
            g.Width = r.I32();
            g.Height = r.I32();
            g.Zoom = r.F32();
            int texCount = r.I32();
            int texLen = r.I32();
            // The product is taken in double to avoid int overflow. Every name takes texLen bytes
            // of the remaining data.
            if (texCount < 0 || texLen < 0 || (double)texCount * texLen > data.Length - r.Pos)
            {
                throw new InvalidDataException("GND: texturas invalidas");
            }
            int[] map = new int[texCount];
            Dictionary<string, int> texIndex = new Dictionary<string, int>();
            // Repeated names collapse into one entry: a list "a","b","a" gives Textures [a,b] and
            // map [0,1,0].
            for (int i = 0; i < texCount; i++)
            {
                string t = r.FixedString(texLen);
                if (!texIndex.TryGetValue(t, out int idx))
                {
                    idx = g.Textures.Count;
                    g.Textures.Add(t);
                    texIndex[t] = idx;
                }
                map[i] = idx;
            }
            g.LightmapCount = r.I32();
            g.LightmapW = r.I32();
            g.LightmapH = r.I32();
            int perCell = r.I32();
            // The first product keeps one lightmap's entry count within int. The second checks
            // that all lightmaps fit in the rest of the buffer; for example 100 lightmaps of 8x8x1
            // need 25,600 bytes.
            if (g.LightmapCount < 0 || g.LightmapW < 0 || g.LightmapH < 0 || perCell < 0
                || (double)g.LightmapW * g.LightmapH * perCell > int.MaxValue
                || (double)g.LightmapCount * g.LightmapW * g.LightmapH * perCell * 4 > data.Length - r.Pos)
            {
                throw new InvalidDataException("GND: lightmaps invalidos");
            }
            g.LightmapPerCell = g.LightmapW * g.LightmapH * perCell;
            g.LightmapData = r.Bytes(g.LightmapCount * g.LightmapPerCell * 4);
            int tileCount = r.I32();
            // Each tile takes 40 bytes: eight floats, two ushorts and four colour bytes.
            if (tileCount < 0 || (double)tileCount * 40 > data.Length - r.Pos)
            {
                throw new InvalidDataException("GND: tiles invalidos");
            }
            g.Tiles = new Tile[tileCount];
            for (int i = 0; i < tileCount; i++)
            {
                Tile tile = new Tile
                {
                    U1 = r.F32(),
                    U2 = r.F32(),
                    U3 = r.F32(),
                    U4 = r.F32(),
                    V1 = r.F32(),
                    V2 = r.F32(),
                    V3 = r.F32(),
                    V4 = r.F32()
                };
                int tex = r.U16();
                // An out-of-range texture number maps to 0 instead of throwing.
                tile.Texture = tex < map.Length ? map[tex] : 0;
                tile.Light = r.U16();
                tile.B = r.U8();
                tile.G = r.U8();
                tile.R = r.U8();
                tile.A = r.U8();
                g.Tiles[i] = tile;
            }
            // Width and Height are only validated here, after the tiles. Each cube takes 28 bytes:
            // four floats and three ints.
            if (g.Width < 0 || g.Height < 0 || (double)g.Width * g.Height * 28 > data.Length - r.Pos)
            {
                throw new InvalidDataException("GND: dimensoes invalidas");
            }
            g.Cubes = new Cube[g.Width * g.Height];
            for (int i = 0; i < g.Cubes.Length; i++)
            {
                g.Cubes[i] = new Cube
                {
                    H1 = r.F32() * 0.2f,
                    H2 = r.F32() * 0.2f,
                    H3 = r.F32() * 0.2f,
                    H4 = r.F32() * 0.2f,
                    TileUp = r.I32(),
                    TileFront = r.I32(),
                    TileRight = r.I32()
                };
            }
            g.WaterOffset = r.Pos;
            g.dados = data;
            return g;
        }
        public RoWater ReadWater()
        {
            // Without version 0x108 or 24 bytes (six 4-byte fields) left at WaterOffset, there is
            // no water and the result is null.
            if (Version < 0x108 || dados == null || WaterOffset + 24 > dados.Length)
            {
                return null;
            }
            BinReader r = new BinReader(dados, WaterOffset);
            return new RoWater
            {
                Level = r.F32() * 0.2f,
                Type = r.I32(),
                WaveHeight = r.F32() * 0.2f,
                WaveSpeed = r.F32(),
                WavePitch = r.F32(),
                AnimSpeed = r.I32()
            };
        }

        /// <summary>
        /// Returns null when there are no defaults, when the w×h grid is absent, or when either
        /// side falls outside 1..256. It also returns null when every zone matches the defaults in
        /// both Level and Type. largura and altura stay 0 unless zones are returned.
        /// </summary>
        public RoWater[] ReadWaterZones(out int largura, out int altura)
        {
            largura = altura = 0;
            RoWater padrao = ReadWater();
            if (padrao == null || WaterOffset + 32 > dados.Length)
            {
                return null;
            }
            BinReader r = new BinReader(dados, WaterOffset + 24);
            int w = r.I32(), h = r.I32();
            // From 0x109 each zone holds a full 24-byte record. Before that a zone holds only its
            // 4-byte level, and the remaining fields copy the defaults.
            int entrada = Version >= 0x109 ? 24 : 4;
            if (w <= 0 || h <= 0 || w > 256 || h > 256 || r.Pos + w * h * entrada > dados.Length)
            {
                return null;
            }
            RoWater[] zonas = new RoWater[w * h];
            bool diferente = false;
            for (int i = 0; i < zonas.Length; i++)
            {
                RoWater z = new RoWater { Level = r.F32() * 0.2f, Type = padrao.Type, WaveHeight = padrao.WaveHeight, WaveSpeed = padrao.WaveSpeed, WavePitch = padrao.WavePitch, AnimSpeed = padrao.AnimSpeed };
                if (Version >= 0x109)
                {
                    z.Type = r.I32();
                    z.WaveHeight = r.F32() * 0.2f;
                    z.WaveSpeed = r.F32();
                    z.WavePitch = r.F32();
                    z.AnimSpeed = r.I32();
                }
                // Only Level and Type are compared, so zones that differ only in their wave fields
                // still produce null.
                diferente |= z.Level != padrao.Level || z.Type != padrao.Type;
                zonas[i] = z;
            }
            if (!diferente)
            {
                return null;
            }
            (largura, altura) = (w, h);
            return zonas;
        }
    }
}
