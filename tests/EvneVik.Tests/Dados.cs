using System.IO.Compression;
using System.Text;
using Godot;

namespace EvneVik.Tests;

/// <summary>Monta os bytes dos formatos do jogo para os testes.</summary>
static class Dados
{
    public static byte[] Of(Action<BinaryWriter> escrever)
    {
        var m = new MemoryStream();
        // The writer is disposed before ToArray so all of its writes are flushed.
        using (var w = new BinaryWriter(m)) escrever(w);
        return m.ToArray();
    }
    public static void I(this BinaryWriter w, params int[] v) { foreach (int x in v) w.Write(x); }
    public static void H(this BinaryWriter w, params int[] v) { foreach (int x in v) w.Write((ushort)x); }
    public static void B(this BinaryWriter w, params int[] v) { foreach (int x in v) w.Write((byte)x); }
    public static void F(this BinaryWriter w, params float[] v) { foreach (float x in v) w.Write(x); }
    public static void V(this BinaryWriter w, Vector3 v) => w.F(v.X, v.Y, v.Z);
    /// <summary>
    /// The field is exactly n bytes of Latin1, zero-padded. A name longer than n throws.
    /// </summary>
    public static void Nome(this BinaryWriter w, string s, int n) { var b = new byte[n]; Encoding.Latin1.GetBytes(s, b); w.Write(b); }
    /// <summary>
    /// Works on a clone so a shared template stays unchanged for other cases.
    /// </summary>
    public static byte[] Troca(this byte[] b, int pos, byte v) { b = (byte[])b.Clone(); b[pos] = v; return b; }

    /// <summary>GAT de uma linha por y: '#' bloqueia (tipo 1), o resto anda (tipo 0);
    /// o canto k da celula i tem altura 5*(4i+k), que o leitor reduz a 4i+k.</summary>
    public static byte[] Gat(params string[] linhas) => Of(w =>
    {
        w.Write("GRAT"u8); w.Write((byte)1); w.Write((byte)2);
        w.I(linhas[0].Length, linhas.Length);
        int k = 0;
        foreach (string l in linhas)
            foreach (char c in l) { for (int i = 0; i < 4; i++) w.F(5f * k++); w.I(c == '#' ? 1 : 0); }
    });

    /// <summary>GND 1.9 de 1x1: duas texturas de mesmo nome, um lightmap, um tile, agua e 2x1 zonas.</summary>
    public static byte[] Gnd() => Of(w =>
    {
        w.Write("GRGN"u8); w.Write((byte)1); w.Write((byte)9);
        // 1x1 map, zoom 10, two textures with 80-byte names.
        w.I(1, 1); w.F(10); w.I(2, 80); w.Nome("x.bmp", 80); w.Nome("x.bmp", 80);
        // One 8x8 lightmap (64 per cell) followed by 256 bytes of data.
        w.I(1, 8, 8, 1); w.Write(new byte[256]);
        // The tile uses texture 1, which is the second "x.bmp" and merges into 0. Its color bytes
        // 1,2,3,255 are read as B,G,R,A.
        w.I(1); w.F(0, 1, 0, 1, 0, 0, 1, 1); w.Write((ushort)1); w.Write((ushort)0); w.Write(new byte[] { 1, 2, 3, 255 });
        // The test expects the fourth height, 20, to read back as 4. The reader divides heights by
        // 5, as in GAT.
        w.F(5, 10, 15, 20); w.I(0, -1, -1);
        // Level, type 1, three floats (the first, 1, reads back as wave height 0.2), animation
        // speed 3.
        void Agua(float nivel) { w.F(nivel); w.I(1); w.F(1, 2, 50); w.I(3); }
        Agua(-5); w.I(2, 1); Agua(-5); Agua(-10);   // agua padrao, depois 2x1 zonas
    });

    /// <summary>STR com uma camada, uma textura, uma chave ativa e o fantasma que a move 2 por frame.</summary>
    public static byte[] Str() => Of(w =>
    {
        // Version 0x94 at offset 4, 60 fps, max key 10, one layer, 16 reserved bytes.
        w.Write("STRM"u8); w.I(0x94, 60, 10, 1); w.Write(new byte[16]);
        w.I(1); w.Nome("fx.bmp", 128); w.I(2);
        foreach (var (tipo, x, angulo, r) in new[] { (0, 10f, 1024f, 255f), (1, 2f, 0f, 0f) })
        {
            // The test expects angle 1024 to read back as 360 and r 255 as 1.
            w.I(0, tipo); w.F(x, 0); w.Write(new byte[64]); w.F(0); w.I(0); w.F(0, angulo, r, 0, 0, 0); w.I(0, 0, 0);
        }
    });

    /// <summary>SPR com um quadro indexado 3x2 (5,0,0,0,7,0); desde 0x101 a paleta (5 = 10,20,30;
    /// 7 = magenta), desde 0x200 um quadro RGBA 1x2, desde 0x201 com os zeros em RLE.</summary>
    public static byte[] Spr(int versao) => Of(w =>
    {
        w.Write("SP"u8); w.Write((ushort)versao); w.Write((ushort)1);
        // The RGBA frame count exists only after 0x101.
        if (versao > 0x101) w.Write((ushort)1);
        w.Write((ushort)3); w.Write((ushort)2);
        // From 0x201, 0 is followed by a run length, so 5,0,3,7,0,1 expands to 5,0,0,0,7,0.
        byte[] px = versao >= 0x201 ? new byte[] { 5, 0, 3, 7, 0, 1 } : new byte[] { 5, 0, 0, 0, 7, 0 };
        if (versao >= 0x201) w.Write((ushort)px.Length);
        w.Write(px);
        // A 1x2 RGBA frame stored as A,B,G,R per pixel.
        if (versao > 0x101) { w.Write((short)1); w.Write((short)2); w.Write(new byte[] { 255, 3, 2, 1, 100, 6, 5, 4 }); }
        // 256 four-byte entries. Index 5 starts at 20, and index 7 has bytes 28 and 30 at 255
        // (magenta).
        if (versao > 0x100) { var pal = new byte[1024]; pal[20] = 10; pal[21] = 20; pal[22] = 30; pal[28] = pal[30] = 255; w.Write(pal); }
    });

    /// <summary>ACT com 2 acoes de um quadro e 2 camadas (acao a, camada l: x 10a+l, y -l, desenho l,
    /// espelho l), uma ancora (5,6), o som atk.wav e intervalo 4 (100 ms), cada parte desde a sua versao.</summary>
    public static byte[] Act(int versao) => Of(w =>
    {
        // Version, 2 actions, 10 reserved bytes.
        w.Write("AC"u8); w.Write((ushort)versao); w.Write((ushort)2); w.Write(new byte[10]);
        for (int a = 0; a < 2; a++)
        {
            w.I(1); w.Write(new byte[32]); w.I(2);
            for (int l = 0; l < 2; l++)
            {
                w.I(10 * a + l, -l, l, l);
                if (versao < 0x200) continue;
                // Color 255,128,0,51 and scale 1.5. Before 0x204 this one scale serves both axes.
                w.Write(new byte[] { 255, 128, 0, 51 }); w.F(1.5f);
                if (versao >= 0x204) w.F(2);
                w.I(90, 0);
                if (versao >= 0x205) w.I(8, 9);
            }
            if (versao >= 0x200) w.I(0);
            // One anchor at (5,6).
            if (versao >= 0x203) w.I(1, 0, 5, 6, 0);
        }
        if (versao >= 0x201) { w.I(1); w.Nome("atk.wav", 40); }
        // An interval of 4 reads as 100 ms.
        if (versao >= 0x202) w.F(4, 4);
    });

    /// <summary>RSM 1.4 com as texturas a.bmp e b.bmp e o no-pai "raiz".</summary>
    public static byte[] Rsm(params Action<BinaryWriter>[] nos) => Of(w =>
    {
        // Version 1.4. The alpha byte 255 reads back as 1.
        w.Write("GRSM"u8); w.Write((byte)1); w.Write((byte)4); w.I(0, 0); w.Write((byte)255); w.Write(new byte[16]);
        w.I(2); w.Nome("a.bmp", 40); w.Nome("b.bmp", 40); w.Nome("raiz", 40);
        w.I(nos.Length);
        foreach (var no in nos) no(w);
    });

    /// <summary>No de RSM 1.4 com a textura global 1, mat3 identidade, rotacao em volta de z,
    /// uma coordenada de textura (0.5, 1) e, com 3 vertices, a face 0-1-2 de dois lados.</summary>
    public static Action<BinaryWriter> No(string nome, string pai, Vector3 offset, Vector3 pos, float rot, Vector3 escala, params Vector3[] vertices) => w =>
    {
        // One texture, global index 1 (b.bmp).
        w.Nome(nome, 40); w.Nome(pai, 40); w.I(1, 1);
        w.F(1, 0, 0, 0, 1, 0, 0, 0, 1); w.V(offset); w.V(pos); w.F(rot, 0, 0, 1); w.V(escala);
        w.I(vertices.Length); foreach (var v in vertices) w.V(v);
        // One texture coordinate, u 0.5 and v 1. The test expects v back as 0.99.
        w.I(1, 0); w.F(0.5f, 1);
        w.I(vertices.Length >= 3 ? 1 : 0);
        // Eight u16s (vertices 0,1,2, the rest 0), then two-sided 1.
        if (vertices.Length >= 3) { foreach (ushort s in new ushort[] { 0, 1, 2, 0, 0, 0, 0, 0 }) w.Write(s); w.I(1, 0); }
        w.I(0);
    };

    static byte[] Zlib(byte[] d)
    {
        var m = new MemoryStream();
        using (var z = new ZLibStream(m, CompressionLevel.Optimal)) z.Write(d);
        return m.ToArray();
    }

    /// <summary>GRF 0x200 com as entradas (nome, conteudo, marcas) em zlib logo apos o cabecalho
    /// e a tabela, tambem em zlib, no fim; semente 3.</summary>
    public static byte[] Grf(params (string Nome, byte[] Dados, byte Marcas)[] arquivos) => Of(w =>
    {
        var corpo = new MemoryStream();
        var tabela = Of(t =>
        {
            foreach (var (nome, dados, marcas) in arquivos)
            {
                byte[] z = Zlib(dados);
                // Null-terminated name, stored size twice, real size, flags, offset from the end
                // of the header.
                t.Nome(nome, nome.Length + 1); t.I(z.Length, z.Length, dados.Length); t.B(marcas); t.I((int)corpo.Length);
                corpo.Write(z);
            }
        });
        byte[] zt = Zlib(tabela);
        // The count is stored as files + seed + 7, so with seed 3 it is files + 10.
        w.Write("Master of Magic\0"u8); w.Write(new byte[14]); w.I((int)corpo.Length, 3, arquivos.Length + 10, 0x200);
        w.Write(corpo.ToArray()); w.I(zt.Length, tabela.Length); w.Write(zt);
    });
}
