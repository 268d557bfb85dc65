using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using MoonSharp.Interpreter;
using EvneVik.Core;
using EvneVik.Formats;

namespace EvneVik.World;

/// <summary>
/// As luzes do mapa (as do RSW e as fogueiras dos efeitos conhecidos): as mais perto do jogador vao
/// para uma planilha lida pelo shader do chao e viram brilhos desenhados em cima do mapa.
/// </summary>
public static class Luzes
{
    /// <summary>
    /// Quantas luzes o shader do chao soma. Igual ao tamanho da planilha <c>luzes_tex</c>.
    /// </summary>
    public const int Maximo = 16;

    private static Image _planilha;
    private static ImageTexture _planilhaTex;

    /// <summary>O no que guarda os brilhos, filho do pai passado em <see cref="Atualizar"/>.</summary>
    private static Node3D _brilhosPai;

    /// <summary>A imagem do brilho (<c>brilho.png</c>), a mesma para todas as luzes.</summary>
    private static Texture2D _brilhoTex;

    /// <summary>
    /// Resolve as luzes do mapa na posicao do Godot (somando a largura e a altura do GND no X e no Z).
    /// </summary>
    public static object Montar(Rsw rsw, Gnd gnd)
    {
        var lista = new List<Luz>();
        if (rsw != null)
        {
            foreach (Rsw.Light l in rsw.Lights)
            {
                // RSW positions are shifted by the GND width on X and the GND height on Z. The
                // effect lights below use the same offset, so both kinds share one frame.
                var pos = new Vector3(l.Position.X + gnd.Width, l.Position.Y, l.Position.Z + gnd.Height);
                // The RSW range is scaled by 0.2 and kept within 6 to 90. Range 100 gives 20,
                // range 10 gives 2 and is raised to 6, and range 1000 gives 200 and is capped at
                // 90.
                lista.Add(new Luz(pos, l.Color, Mathf.Clamp(l.Range * 0.2f, 6f, 90f)));
            }
        }

        if (rsw != null)
        {
            foreach (Rsw.Effect e in rsw.Effects)
            {
                // Only effect ids listed in Fogos produce a light. All other effects are skipped.
                if (!Fogos.TryGetValue(e.Id, out (Vector3 cor, float alcance) fogo))
                {
                    continue;
                }
                var pos = new Vector3(e.Position.X + gnd.Width, e.Position.Y, e.Position.Z + gnd.Height);
                lista.Add(new Luz(pos, fogo.cor, fogo.alcance));
            }
        }

        Luz[] resolvidas = lista.ToArray();
        Log.Info($"  {resolvidas.Length} luzes no mapa");
        if (Log.Diag)
        {
            Log.Info($"[diag] mapa {gnd.Width}x{gnd.Height}");
            // Only the first five lights are logged, however many the map has.
            for (int n = 0; n < Math.Min(5, resolvidas.Length); n++)
            {
                Log.Info($"[diag]   luz {n}: pos={resolvidas[n].Pos} alcance={resolvidas[n].Alcance:0.0} cor={resolvidas[n].Cor}");
            }
        }
        return resolvidas;
    }

    /// <summary>Instala estas luzes (os valores resolvidos pelo <see cref="Montar"/> do mapa).</summary>
    public static void Usar(object luzes)
    {
        // Anything that is not a Luz array, null included, installs no lights. The next Atualizar
        // then zeroes the globals.
        _luzes = luzes is Luz[] resolvidas ? resolvidas : Array.Empty<Luz>();
    }

    /// <summary>Sem nenhuma luz: zera a quantidade e a forca do shader.</summary>
    public static void Limpar()
    {
        _luzes = Array.Empty<Luz>();
        // Goes through PublicarGlobais, so the sheet texture is created and bound even when no
        // light was ever written.
        PublicarGlobais(0f, 0f);
    }

    /// <summary>
    /// Um brilho por luz perto do jogador, filhos de um no debaixo de <paramref name="pai"/>. O pool e
    /// reusado; os que sobram ficam escondidos.
    /// </summary>
    private static void AtualizarBrilhos(Node3D pai, Luz[] luzes, float forca)
    {
        if (pai == null)
        {
            return;
        }

        // Rebuilds the holder when it was freed or now sits under another parent. The old sprites
        // stay under the old holder, so the pool must restart empty.
        if (_brilhosPai == null || !GodotObject.IsInstanceValid(_brilhosPai) || _brilhosPai.GetParent() != pai)
        {
            _brilhos.Clear(); // o pai mudou: os filhos ficaram la
            _brilhosPai = new Node3D { Name = "LuzesBrilho" };
            pai.AddChild(_brilhosPai);
            // Loaded only once. If the file is missing this stays null and every glow stays
            // hidden.
            _brilhoTex ??= CarregarParticula("brilho");
        }

        for (int n = 0; n < _perto.Count; n++)
        {
            // The pool only grows. Sprites past the current count are hidden below rather than
            // freed.
            if (n >= _brilhos.Count)
            {
                var f = new Sprite3D
                {
                    Texture = _brilhoTex,
                    Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,   // virado para a camera
                    Shaded = false,
                    DoubleSided = true,
                    AlphaCut = SpriteBase3D.AlphaCutMode.Disabled,      // o brilho.png e translucido nos cantos
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,   // emissivo, nao projeta sombra
                    Layers = 2,
                    PixelSize = 0.02f,                                  // redefinido logo abaixo pelo alcance
                };
                _brilhosPai.AddChild(f);
                _brilhos.Add(f);
            }

            // _perto holds indices into the same luzes array that Atualizar filtered, so both must
            // come from one snapshot.
            Luz l = luzes[_perto[n]];
            Sprite3D sp = _brilhos[n];
            sp.Position = l.Pos;
            // Glow size follows the range. Alcance 15 gives 15 * 0.11 / 128, about 0.0129.
            sp.PixelSize = (l.Alcance * 0.11f) / 128f;
            // Alpha is the strength clamped to 0..1, times 0.75. Full strength gives 0.75.
            var cor = new Color(l.Cor.X, l.Cor.Y, l.Cor.Z, Mathf.Clamp(forca, 0f, 1f) * 0.75f);
            sp.Modulate = cor;
            sp.Visible = _brilhoTex != null;
        }

        for (int m = _perto.Count; m < _brilhos.Count; m++)
        {
            _brilhos[m].Visible = false;
        }
    }

    /// <summary>Esconde todos os brilhos.</summary>
    private static void EsconderBrilhos()
    {
        foreach (Sprite3D s in _brilhos)
        {
            if (GodotObject.IsInstanceValid(s))
            {
                s.Visible = false;
            }
        }
    }

    /// <summary>Uma particula do cliente pela chave (sem o .png), ou nulo se faltar o arquivo.</summary>
    private static Texture2D CarregarParticula(string chave)
    {
        string caminho = ClientConfig.Fora($"assets/efeitos/particulas/{chave}.png");
        if (!File.Exists(caminho))
        {
            Log.Warn("Particula sem arquivo: " + chave + ".png");
            return null;
        }
        Image im = Image.LoadFromFile(caminho);
        return im != null ? ImageTexture.CreateFromImage(im) : null;
    }

    /// <summary>
    /// Recalcula pelo jogador: escolhe as luzes perto dele (no maximo <see cref="Maximo"/>, ou 8 na
    /// qualidade visual minima), escreve a planilha e as globals do shader do chao e posiciona os
    /// brilhos. Sem luzes ou sem forca, zera as globals e esconde os brilhos.
    /// </summary>
    public static void Atualizar(Node3D pai, Vector3 jogadorRo, float forca)
    {
        // Reads the volatile field once, so one whole update uses one array even if Usar swaps it
        // meanwhile.
        Luz[] luzes = _luzes;
        // A strength of 0.01 or less counts as off.
        if (luzes.Length == 0 || forca <= 0.01f)
        {
            PublicarGlobais(0f, 0f);
            EsconderBrilhos();
            return;
        }

        // As luzes na ordem do mapa, cortadas as que nao alcancam perto do jogador.
        _perto.Clear();
        for (int n = 0; n < luzes.Length; n++)
        {
            // Only X and Z are compared, so height is ignored. A light of range 15 is kept while
            // within 60 units of the player.
            float margem = luzes[n].Alcance + 45f;
            float dx = luzes[n].Pos.X - jogadorRo.X;
            float dz = luzes[n].Pos.Z - jogadorRo.Z;
            if ((dx * dx) + (dz * dz) < margem * margem)
            {
                _perto.Add(n);
            }
        }

        // Acima do limite ficam as mais perto do jogador.
        int limite = EvneVik.Core.GraphicsSettings.Visual == 0 ? 8 : Maximo;
        // Sorting happens only above the limit. Otherwise the lights keep map order.
        if (_perto.Count > limite)
        {
            _perto.Sort((a, b) => Distancia2(luzes[a].Pos, jogadorRo).CompareTo(Distancia2(luzes[b].Pos, jogadorRo)));
            // Drops the farthest lights. After this the count never exceeds Maximo, the sheet
            // width, so SetPixel stays in range.
            _perto.RemoveRange(limite, _perto.Count - limite);
        }

        GarantirPlanilha(); // a planilha 16x2 de pixels de ponto flutuante
        // Row 0 holds position and range, row 1 holds colour. Columns past the current count keep
        // old data; luzes_n published below tells how many are current.
        for (int n = 0; n < _perto.Count; n++)
        {
            Luz l = luzes[_perto[n]];
            _planilha.SetPixel(n, 0, new Color(l.Pos.X, l.Pos.Y, l.Pos.Z, l.Alcance)); // posicao e alcance
            _planilha.SetPixel(n, 1, new Color(l.Cor.X, l.Cor.Y, l.Cor.Z, 1f));    // cor
        }

        // Sends the rewritten image to the texture. Without this the shader keeps the previous
        // frame's lights.
        _planilhaTex.Update(_planilha);
        AtualizarBrilhos(pai, luzes, forca);
        PublicarGlobais(_perto.Count, forca);
        if (Log.Diag && _perto.Count != _ultimoDiag)
        {
            _ultimoDiag = _perto.Count;
            Log.Info($"[diag] luzes perto do jogador: {_perto.Count} de {luzes.Length} (forca {forca:0.00})");
        }
    }

    private static float Distancia2(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return (dx * dx) + (dz * dz);
    }

    /// <summary>
    /// A textura da planilha (uma imagem 16x2, o <c>luzes_tex</c>), a mesma para todos os mapas. Na
    /// primeira chamada cria e publica a global do shader.
    /// </summary>
    private static void GarantirPlanilha()
    {
        if (_planilha != null)
        {
            return;
        }

        // Maximo columns by 2 rows. Making it narrower than the limit in Atualizar would break the
        // SetPixel calls.
        _planilha = Image.CreateEmpty(Luzes.Maximo, 2, false, Image.Format.Rgbaf); // float: nao satura
        _planilhaTex = ImageTexture.CreateFromImage(_planilha);
        // Published once. Later frames only update the same texture in place.
        RenderingServer.GlobalShaderParameterSet(SN.De("luzes_tex"), _planilhaTex);
    }

    /// <summary>Globals do shader do chao: a quantidade de luzes e a forca.</summary>
    private static void PublicarGlobais(float n, float forca)
    {
        GarantirPlanilha();
        RenderingServer.GlobalShaderParameterSet(SN.De("luzes_n"), n);
        RenderingServer.GlobalShaderParameterSet(SN.De("luzes_forca"), forca);
    }

    /// <summary>Os efeitos do RSW que acendem uma luz (fogueira): cor e alcance.</summary>
    private static readonly Dictionary<int, (Vector3 cor, float alcance)> Fogos = new()
    {
        [44] = (new Vector3(1f, 0.62f, 0.26f), 15f),
    };

    /// <summary>
    /// Written by Usar and Limpar, and read once per call in Atualizar.
    /// </summary>
    private static volatile Luz[] _luzes = Array.Empty<Luz>();
    private static readonly List<int> _perto = new();
    /// <summary>
    /// Starts at -1 so the first diagnostic count is always logged.
    /// </summary>
    private static int _ultimoDiag = -1;
    private static readonly List<Sprite3D> _brilhos = new();

    /// <summary>
    /// Uma luz ja no espaco do Godot: posicao, cor e alcance.
    /// </summary>
    private readonly record struct Luz(Vector3 Pos, Vector3 Cor, float Alcance);
}
