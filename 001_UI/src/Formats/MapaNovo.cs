using System;
using System.IO;
using Godot;
using EvneVik.Core;

namespace EvneVik.Formats;

/// <summary>
/// MapaNovo: cria um mapa novo e plano e ensina o client E o servidor a conhecer esse mapa.
///
/// Sao 3 arquivos em data/:
///   1. data/&lt;nome&gt;.gat  - colisao (onde da pra andar)
///   2. data/&lt;nome&gt;.gnd  - o chao que aparece
///   3. data/&lt;nome&gt;.rsw  - o mapa em si (ini/gnd/gat/rsw, agua, luz)
/// e o registro do nome (ver <see cref="Registrar"/>).
/// </summary>
public static class MapaNovo
{
    public sealed class Pedido
    {
        public string  Nome = "mapa_novo";          // sem extensao. So letra, numero, _ e -
        public int     Largura = 100;               // celulas. PAR.
        public int     Altura  = 100;               // PAR.
        public string  Textura = "";                // nome da textura do chao
        public float   AlturaChao = 0f;             // 0 = plano
        public bool    ComAgua = false;
        public float   NivelAgua = 20f;
        public Vector3 LuzDifusa  = new(1.0f, 1.0f, 1.0f);
        public Vector3 LuzAmbiente = new(0.45f, 0.45f, 0.45f);
    }

    /// <summary>Gera os 3 arquivos em data/. Nao registra nada (ver <see cref="Registrar"/>).</summary>
    public static string? Criar(Pedido p)
    {
        string? erro = Conferir(p);
        if (erro != null) return erro;

        string dir = Path.Combine(ClientConfig.ClientPath, "data");
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllBytes(Path.Combine(dir, p.Nome + ".gat"), MontarGat(p));
            File.WriteAllBytes(Path.Combine(dir, p.Nome + ".gnd"), MontarGnd(p));
            File.WriteAllBytes(Path.Combine(dir, p.Nome + ".rsw"), MontarRsw(p));
        }
        catch (Exception e) { return "nao consegui gravar: " + e.Message; }

        Log.Info($"[mapa] criado {p.Nome}: {p.Largura}x{p.Altura} celulas, textura {p.Textura}");
        return null;
    }

    /// <summary>Confere o pedido ANTES de gravar. Devolve o primeiro problema, ou null.</summary>
    public static string? Conferir(Pedido p)
    {
        string nome = (p.Nome ?? "").Trim();
        if (nome.Length == 0)            return "de um nome para o mapa.";
        // The name also becomes part of the file names written in Criar and the names referenced
        // by the RSW.
        if (nome.Length > 11)            return "o nome tem que caber em 11 letras: o servidor corta em 11 (MAP_NAME_LENGTH) e um mapa com nome maior e descartado sem erro, so um aviso no log.";
        foreach (char c in nome)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                return "no nome so valem letras, numeros, _ e - (o servidor nao aceita o resto).";

        // Width and height must be even because each GND cube covers 2×2 cells. A 100×100 map
        // becomes 50×50 cubes.
        if (p.Largura % 2 != 0 || p.Altura % 2 != 0) return "a largura e a altura tem que ser numeros pares.";
        if (p.Largura < 20 || p.Altura < 20)         return "menor que 20x20 nao da nem para andar.";
        if (p.Largura > 400 || p.Altura > 400)       return "maior que 400x400 fica pesado demais.";
        if (string.IsNullOrWhiteSpace(p.Textura))    return "escolha a textura do chao.";

        string dir = Path.Combine(ClientConfig.ClientPath, "data");
        if (File.Exists(Path.Combine(dir, nome + ".gnd")))
            return "ja existe um mapa chamado " + nome + ".";
        return null;
    }

    // ------------------------------------------------------------------ GAT

    private static byte[] MontarGat(Pedido p)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(new byte[] { (byte)'G', (byte)'R', (byte)'A', (byte)'T' });
        bw.Write((byte)1); bw.Write((byte)2);           // versao 1.2
        bw.Write(p.Largura);
        bw.Write(p.Altura);

        // uma celula por (x, y): 4 cantos de altura + tipo.
        float h = p.AlturaChao * 5f;
        // Cells are 20 bytes each. A 100×100 map writes 200,000 bytes after the 14-byte header.
        for (int i = 0; i < p.Largura * p.Altura; i++)
        {
            bw.Write(h); bw.Write(h); bw.Write(h); bw.Write(h);
            bw.Write(0);                                // tipo 0 = PATH (anda aqui)
        }
        return ms.ToArray();
    }

    // ------------------------------------------------------------------ GND

    private static byte[] MontarGnd(Pedido p)
    {
        // cada pedaco (cube) do GND cobre 2x2 celulas do GAT
        int w = p.Largura / 2;
        int hgt = p.Altura / 2;

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(new byte[] { (byte)'G', (byte)'R', (byte)'G', (byte)'N' });
        bw.Write((byte)1); bw.Write((byte)7);           // versao 1.7
        bw.Write(w);  bw.Write(hgt);
        bw.Write(10f);                                  // zoom dos pedacos (cada um cobre 10x10)
        // The texture name always takes exactly 80 bytes. EscreverTxt truncates or zero-pads it.
        bw.Write(1);                                    // uma textura so...
        bw.Write(80);                                   // ...de 80 bytes...
        EscreverTxt(bw, p.Textura, 80);                 // ...o nome dela

        bw.Write(1);                                    // 1 lightmap...
        bw.Write(8); bw.Write(8);                       // ...de 8x8...
        bw.Write(1);                                    // ...em 1 celula
        // A single 8×8 lightmap is shared. Shadow 255 with colour 0 leaves the ground unshaded.
        int pixeis = 8 * 8;
        for (int i = 0; i < pixeis; i++)
        {
            bw.Write((byte)255);   // sombra: 255 = nenhuma sombra
        }
        for (int i = 0; i < pixeis * 3; i++)
        {
            bw.Write((byte)0);     // cor
        }

        bw.Write(1);                                    // 1 superficie
        // One surface spans the whole texture. Every cube's top points to it (index 0), and -1
        // means no wall surfaces.
        float[] u = { 0f, 1f, 0f, 1f }, v = { 0f, 0f, 1f, 1f };     // a textura inteira
        foreach (float x in u) bw.Write(x);
        foreach (float x in v) bw.Write(x);
        bw.Write((ushort)0);        // tex_index
        bw.Write((ushort)0);        // lm_id
        bw.Write((byte)255); bw.Write((byte)255); bw.Write((byte)255); bw.Write((byte)255);  // cor

        float alt = p.AlturaChao * 5f;
        // Cubes are written as w·hgt records, each with four corner heights equal to the cell
        // heights in the GAT.
        for (int i = 0; i < w * hgt; i++)
        {
            bw.Write(alt); bw.Write(alt); bw.Write(alt); bw.Write(alt);
            bw.Write(0);                                // superficie de cima: a 0
            bw.Write(-1); bw.Write(-1);                 // sem paredes
        }
        return ms.ToArray();
    }

    // ------------------------------------------------------------------ RSW

    private static byte[] MontarRsw(Pedido p)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);

        bw.Write(new byte[] { (byte)'G', (byte)'R', (byte)'S', (byte)'W' });
        bw.Write((byte)1); bw.Write((byte)9);           // versao 1.9

        // The RSW refers to the other files by these names, so they must match the ones written in
        // Criar.
        EscreverTxt(bw, p.Nome + ".ini", 40);
        EscreverTxt(bw, p.Nome + ".gnd", 40);
        EscreverTxt(bw, p.Nome + ".gat", 40);
        EscreverTxt(bw, p.Nome + ".rsw", 40);

        bw.Write((p.ComAgua ? p.NivelAgua : 200f) * 5f);   // nivel da agua
        bw.Write(0);                                    // tipo da agua
        bw.Write(1f); bw.Write(2f); bw.Write(50f);      // altura, velocidade e inclinacao da onda
        bw.Write(3);                                    // velocidade da animacao da agua

        bw.Write(45); bw.Write(45);                     // luz: longitude / latitude
        bw.Write(p.LuzDifusa.X);  bw.Write(p.LuzDifusa.Y);  bw.Write(p.LuzDifusa.Z);
        bw.Write(p.LuzAmbiente.X); bw.Write(p.LuzAmbiente.Y); bw.Write(p.LuzAmbiente.Z);
        bw.Write(1f);                                   // opacidade
        bw.Write(-500); bw.Write(500); bw.Write(-500); bw.Write(500);   // limites
        bw.Write(0);                                    // nenhum objeto
        return ms.ToArray();
    }

    /// <summary>String fixa: Latin-1, truncada/preenchida de zero.</summary>
    private static void EscreverTxt(BinaryWriter bw, string? s, int tam)
    {
        byte[] b = Enc.Latin1.GetBytes(s ?? "");
        for (int i = 0; i < tam; i++) bw.Write(i < b.Length ? b[i] : (byte)0);
    }

    // ----------------------------------------------------------- registro no client + servidor

    /// <summary>Faz o mapa existir de verdade: cliente E servidor.
    ///
    /// No client o nome ganha uma linha em sistema/nomes_mapas.txt. No servidor entram
    /// db/import/map_index.txt e conf/maps_athena.conf.
    ///
    /// E IDEMPOTENTE: chamar de novo com o mesmo nome nao duplica nada. Devolve o que foi
    /// feito e o que nao deu.</summary>
    public static System.Collections.Generic.List<string> Registrar(string nome, string nomeBonito)
    {
        var feito = new System.Collections.Generic.List<string>();

        // Each registration step runs on its own. A throw is recorded with its message and does
        // not stop the others, and a false result (already present) adds nothing to the list.
        void tentar(string onde, System.Func<bool> escrever)
        {
            try { if (escrever()) feito.Add(onde); }
            catch (Exception e) { feito.Add("NAO deu para: " + onde + " (" + e.Message + ")"); }
        }

        // sem o # final o nome casaria como PREFIXO de outro nome.
        tentar($"nome bonito em sistema/nomes_mapas.txt", () =>
        {
            string arq = Path.Combine(ClientConfig.SystemDir, "nomes_mapas.txt");
            var linhas = File.Exists(arq) ? new System.Collections.Generic.List<string>(File.ReadAllLines(arq))
                                          : new System.Collections.Generic.List<string>();
            // The check is case-insensitive and needs the # right after the name.
            if (linhas.Exists(l => l.StartsWith(nome + "#", StringComparison.OrdinalIgnoreCase)))
                return false;                            // ja registrado: nada a fazer
            linhas.Add($"{nome}#{nomeBonito}#");
            File.WriteAllLines(arq, linhas);
            return true;
        });

        tentar($"numero do mapa em db/import/map_index.txt",
            () => AcrescentarSeFalta(Projeto("db", "import", "map_index.txt"), nome, nome));

        tentar($"mapa na lista que o servidor serve (conf/maps_athena.conf)",
            () => AcrescentarSeFalta(Projeto("conf", "maps_athena.conf"), "map: " + nome, nome));

        return feito;
    }

    private static bool AcrescentarSeFalta(string arq, string linha, string marca)
    {
        // A missing server file throws, and tentar reports it as a failed step.
        if (!File.Exists(arq)) throw new FileNotFoundException("nao achei " + arq);
        string txt = File.ReadAllText(arq);
        // The marker must match a whole whitespace-separated token, case-sensitively. For "map:
        // nome", the nome token is what counts.
        if (Array.IndexOf(txt.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries), marca) >= 0) return false;
        // o arquivo nao termina sempre com quebra de linha
        File.AppendAllText(arq, (txt.EndsWith("\n") ? "" : "\n") + linha + "\n");
        return true;
    }

    /// <summary>Caminho de um arquivo do rAthena, que fica FORA da pasta do client.</summary>
    private static string Projeto(params string[] pedacos)
    {
        // The server project is expected in a folder named rathena-master next to the client
        // folder.
        var p = new System.Collections.Generic.List<string> { ClientConfig.ClientPath, "..", "rathena-master" };
        p.AddRange(pedacos);
        return Path.GetFullPath(Path.Combine(p.ToArray()));
    }
}
