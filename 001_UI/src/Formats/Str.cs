using System;
using System.IO;
using EvneVik.Core;

namespace EvneVik.Formats;

/// <summary>
/// Efeito STR (Warp Portal, Storm Gust, Fire Wall, Heal, Thunder...):
/// parser e avaliacao das chaves de animacao.
/// </summary>
public sealed class Str
{
    public int Fps;
    public int MaxKey;

    public sealed class Layer
    {
        public string[] Textures;  // paths .bmp/.tga (nao .spr!) pra mapear
        public Key[] Keys;
    }

    /// <summary>Camadas do efeito, cada uma com suas texturas e chaves.</summary>
    public Layer[] Layers;

    public static Str Load(byte[] data)
    {
        // 32 bytes is the minimum size; the file starts with "STRM".
        if (data.Length < 32 || data[0] != 'S' || data[1] != 'T' || data[2] != 'R' || data[3] != 'M')
            throw new InvalidDataException("STR: cabecalho invalido");
        var r = new BinReader(data, 4);
        uint ver = r.U32();
        // only version 0x94 is read.
        if (ver != 0x94) throw new InvalidDataException($"STR: versao 0x{ver:X} nao suportada");
        var s = new Str
        {
            Fps = (int)r.U32(),
            MaxKey = (int)r.U32(),
        };
        int layers = (int)r.U32();
        // the header up to the first layer takes 36 bytes and each layer at least 8 (its two
        // counts), which caps the array size for a corrupt count.
        if (layers < 0 || layers > (data.Length - 36) / 8)
            throw new InvalidDataException($"STR: numero de camadas invalido ({layers})");
        r.Skip(16); // int[4] reservado
        s.Layers = new Layer[layers];
        for (int l = 0; l < layers; l++)
        {
            var layer = new Layer();
            int texCount = r.I32();
            // each texture name takes 128 bytes, so larger counts cannot fit in the data.
            if (texCount < 0 || texCount > data.Length / 128)
                throw new InvalidDataException($"STR: numero de texturas invalido ({texCount})");
            layer.Textures = new string[texCount];
            for (int i = 0; i < texCount; i++) layer.Textures[i] = r.FixedString(128);
            int keyCount = r.I32();
            // each key takes 124 bytes in the file, read field by field below in this order.
            if (keyCount < 0 || keyCount > data.Length / 124)
                throw new InvalidDataException($"STR: numero de chaves invalido ({keyCount})");
            layer.Keys = new Key[keyCount];
            for (int k = 0; k < keyCount; k++)
            {
                var key = new Key
                {
                    Frame = r.I32(),
                    Type = (int)r.U32(),
                    PosX = r.F32(), PosY = r.F32(),
                };
                for (int i = 0; i < 8; i++) key.Uv[i] = r.F32();
                for (int i = 0; i < 8; i++) key.Xy[i] = r.F32();
                key.AniFrame = r.F32();
                key.AniType = (int)r.U32();
                key.Delay = r.F32();
                // the angle is stored on a 1024 scale: 512 gives 180 degrees.
                key.Angle = r.F32() / 2.8444445f; // 1024 graus -> 360
                // colors are stored 0..255 and kept as 0..1.
                key.R = r.F32() / 255f; key.G = r.F32() / 255f; key.B = r.F32() / 255f; key.A = r.F32() / 255f;
                key.SrcAlpha = (int)r.U32();
                key.DestAlpha = (int)r.U32();
                key.MtPreset = (int)r.U32();
                layer.Keys[k] = key;
            }
            s.Layers[l] = layer;
        }
        return s;
    }

    public sealed class Key
    {
        public int Frame;
        public int Type;            // 0 = ativa; 1 = fantasma (interpola a partir da ativa)
        public float PosX, PosY;
        public float[] Uv = new float[8];   // 4 pares (u,v)
        public float[] Xy = new float[8];   // 4 pares (x,y) dos cantos
        public float AniFrame;
        public int AniType;         // 0 nenhuma,1 sequencia,2 desacelera,3 repetir,4 retroceder,5 oscilar
        public float Delay;
        public float Angle;         // graus
        public float R, G, B, A;
        public int SrcAlpha, DestAlpha; // fatores de blend de origem/destino
        public int MtPreset;
    }

    /// <summary>Amostra interpolada de um layer no keyIndex dado.
    /// Devolve false fora do intervalo do layer.</summary>
    public static bool Evaluate(Layer layer, float keyIndex, Sample o)
    {
        // maxFrame: maior frame entre todas as chaves; lastKeyFrame: maior frame das chaves ativas
        int maxFrame = 0, lastKeyFrame = 0;
        int i0 = -1, i1 = -1;
        var keys = layer.Keys;
        for (int i = 0; i < keys.Length; i++)
        {
            if (keys[i].Frame <= keyIndex)
            {
                if (keys[i].Type == 0) i0 = i; // ultima chave ativa ate o keyIndex
                if (keys[i].Type == 1) i1 = i; // ultima chave fantasma ate o keyIndex
            }
            maxFrame = Math.Max(maxFrame, keys[i].Frame);
            if (keys[i].Type == 0) lastKeyFrame = Math.Max(lastKeyFrame, keys[i].Frame);
        }
        // no active key at or before keyIndex, or past the last frame with no ghost: the layer is
        // not drawn.
        if (i0 < 0 || (i1 < 0 && maxFrame < keyIndex)) return false;
        var k0 = keys[i0];
        var k1 = i1 >= 0 ? keys[i1] : null;

        o.SrcAlpha = k0.SrcAlpha;
        o.DestAlpha = k0.DestAlpha;

        // interpolates only when the ghost is the next entry in the array and shares the active
        // key's frame.
        if (k1 == null || i1 != i0 + 1 || k1.Frame != k0.Frame)
        {
            // sem fantasma logo depois da chave ativa: usa a chave ativa como esta,
            // ou encerra se ja passou da ultima chave ativa
            if (k1 != null && lastKeyFrame <= k0.Frame) return false;
            o.Angle = k0.Angle; o.AniFrame = k0.AniFrame;
            o.R = k0.R; o.G = k0.G; o.B = k0.B; o.A = k0.A;
            o.PosX = k0.PosX; o.PosY = k0.PosY;
            Array.Copy(k0.Xy, o.Xy, 8);
            o.U = k0.Uv[0]; o.V = k0.Uv[1]; o.Us = k0.Uv[2]; o.Vs = k0.Uv[3];
            return true;
        }

        // o fantasma guarda o incremento por frame a partir da chave ativa
        float d = keyIndex - k0.Frame;
        var n = k1;
        o.R = k0.R + n.R * d; o.G = k0.G + n.G * d; o.B = k0.B + n.B * d; o.A = k0.A + n.A * d;
        for (int q = 0; q < 8; q++) o.Xy[q] = k0.Xy[q] + n.Xy[q] * d;
        o.Angle = k0.Angle + n.Angle * d;
        o.PosX = k0.PosX + n.PosX * d; o.PosY = k0.PosY + n.PosY * d;
        o.U = k0.Uv[0] + n.Uv[0] * d; o.V = k0.Uv[1] + n.Uv[1] * d;
        o.Us = k0.Uv[2] + n.Uv[2] * d; o.Vs = k0.Uv[3] + n.Uv[3] * d;
        // at least 1 so the % and the clamp below hold with no textures.
        int texCount = Math.Max(1, layer.Textures.Length);
        // sequence steps by the ghost's AniFrame; types 2 to 5 step by its Delay.
        o.AniFrame = n.AniType switch
        {
            1 => k0.AniFrame + n.AniFrame * d,                     // sequencia
            2 => Math.Min(k0.AniFrame + n.Delay * d, texCount - 1), // desacelera, para
            3 => (k0.AniFrame + n.Delay * d) % texCount,            // repete
            4 => ((k0.AniFrame - n.Delay * d) % texCount + texCount) % texCount, // retrocede
            5 => Triangulo(k0.AniFrame + n.Delay * d, texCount),    // oscila ida e volta
            _ => k0.AniFrame,                                       // nenhuma
        };
        return true;
    }

    /// <summary>onda triangular pra animacao oscilante</summary>
    private static float Triangulo(float a, int count)
    {
        // count 4 (span 3) gives 0,1,2,3,2,1,0 for a = 0..6; one texture or none always gives 0.
        int span = count - 1;
        if (span <= 0) return 0;
        // negative inputs clamp to 0 and fractions are truncated.
        int x = Math.Max(0, (int)a);
        int q = x / span, r = x - q * span;
        return (q & 1) != 0 ? span - r : r;
    }

    /// <summary>estado interpolado de uma camada</summary>
    public sealed class Sample
    {
        public float PosX, PosY;
        public readonly float[] Xy = new float[8];
        public float Angle;
        public float AniFrame;
        public float R, G, B, A;
        /// <summary>
        /// Us and Vs start at 1 so an unset sample maps the full texture.
        /// </summary>
        public float U, V, Us = 1, Vs = 1; // uv da textura
        public int SrcAlpha, DestAlpha;
    }
}
